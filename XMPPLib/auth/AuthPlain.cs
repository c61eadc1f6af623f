/*
 * Runs SASL PLAIN. The client sends one base64 message of authzid, username and password separated
 * by NUL characters. The server splits that message, asks for the stored credential and compares
 * the password, throwing UnauthorizedAccessException on failure.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using XMPPLib.common;
using System.Security.Cryptography.X509Certificates;

namespace XMPPLib.auth
{
    [AuthMethod(AuthMethods.PLAIN, new Type[] { }, ClientAuthCredentialTypes = new Type[] { typeof(XMPPCredentialPlain) }, ServerAuthCredentialTypes = new Type[] { typeof(XMPPCredentialPlain), typeof(XMPPCredentialCustomPlain) })]
    class AuthPlain : AuthMethodProcessor
    {
        public override string Challenge(string challenge, XMPPClient client, string hostname, bool complete)
        {
            // Credentials are sent only while complete is false; after that the method returns
            // null. A null AuthzID concatenates as empty text, which leaves a leading NUL.
            if (!complete)
            {
                XMPPCredential cred = client.DoCredentialsRequest(this, new string[0]);

                // challenge response
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    cred.AuthzID + "\0" + cred.Username + "\0" + ((XMPPCredentialPlain)cred).Password));
            }

            return null;
        }

        public override string ChallengeResponse(string response, XMPPClient client, XMPPServer server, X509Certificate clientcert, out bool complete)
        {
            // Example: \0user\0pw splits into an empty authzid, user and pw. Fewer than three
            // parts throw IndexOutOfRangeException at the indexing below.
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(response)).Split('\0');

            XMPPCredentialPlain pc = new XMPPCredentialPlain()
            {
                Username = parts[1],
                AuthzID = parts[0],
                Password = parts[2],
                
            };

            XMPPCredential validatedCredential = client.DoCredentialsValidate(GetServerAuthCredentialTypes(AuthMethods.PLAIN), pc);

            if (validatedCredential == null)
                throw new UnauthorizedAccessException();

            // A plain credential is checked by exact string equality, and a custom plain
            // credential decides through PasswordEquals on the parsed credential.
            if ((validatedCredential is XMPPCredentialPlain && (validatedCredential as XMPPCredentialPlain).Password == parts[2]) ||
                (validatedCredential is XMPPCredentialCustomPlain && (validatedCredential as XMPPCredentialCustomPlain).PasswordEquals(pc) ))
            {
                client.RemoteAddress = (XMPPAddress)pc.Username;
                complete = true;
                // Null return: success carries no further data.
                return null;
            }

            throw new UnauthorizedAccessException();
        }
    }
}
