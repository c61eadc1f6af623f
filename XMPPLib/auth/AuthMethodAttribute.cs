using System;
using System.Linq;

namespace XMPPLib.auth
{
    /// <summary>
    /// Names the mechanism an AuthMethodProcessor implements and the credential types it works
    /// with on each side. The positional types stand for both sides; the named properties set one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AuthMethodAttribute : Attribute
    {
        public AuthMethods Method { get; private set; }
        public Type[] ClientAuthCredentialTypes { get; set; }
        public Type[] ServerAuthCredentialTypes { get; set; }

        public AuthMethodAttribute(AuthMethods method, params Type[] credentialtypes)
        {
            Method = method;
            ClientAuthCredentialTypes = credentialtypes;
            ServerAuthCredentialTypes = credentialtypes;
        }

        /// <summary>
        /// Lower-case hex of the bytes, two digits each.
        /// </summary>
        public static string HexString(byte[] data)
        {
            return string.Concat(data.Select(b => b.ToString("x2")));
        }
    }
}
