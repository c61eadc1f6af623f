using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace XMPPLib.auth
{
    /// <summary>
    /// One SASL mechanism, named by its AuthMethodAttribute. An instance serves one exchange, on
    /// the client side (Challenge) or on the server side (ChallengeResponse).
    /// </summary>
    public abstract class AuthMethodProcessor
    {
        /// <summary>
        /// Client side: the text to send for the server's challenge; null for the initial response
        /// and, with complete, the additional data of the server's success. Null sends nothing.
        /// </summary>
        public abstract string Challenge(string challenge, XMPPClient client, string hostname, bool complete);

        /// <summary>
        /// Server side: the text to send for the client's response (null when the client sent
        /// none); complete tells it ends the exchange with success. Throws
        /// UnauthorizedAccessException on refusal.
        /// </summary>
        public abstract string ChallengeResponse(string response, XMPPClient client, XMPPServer server, X509Certificate clientcert, out bool complete);

        private IEnumerable<AuthMethodAttribute> Attributes
        {
            get { return GetType().GetCustomAttributes(typeof(AuthMethodAttribute), false).Cast<AuthMethodAttribute>(); }
        }

        /// <summary>
        /// The wire names of the mechanisms this processor implements.
        /// </summary>
        public IEnumerable<string> GetAuthTypes()
        {
            return Attributes.Select(a => a.Method.ToString().Replace('_', '-'));
        }

        public Type[] GetClientAuthCredentialTypes()
        {
            return Attributes.SelectMany(a => a.ClientAuthCredentialTypes).ToArray();
        }

        public Type[] GetServerAuthCredentialTypes(AuthMethods method)
        {
            return Attributes.Where(a => a.Method == method).SelectMany(a => a.ServerAuthCredentialTypes).ToArray();
        }
    }
}
