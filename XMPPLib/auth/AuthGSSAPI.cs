/*
 * Runs GSSAPI authentication over an SSPIStream for either side of the exchange. Each base64 token
 * received is decoded and handed to the stream's Authenticate, and any token it returns is
 * re-encoded to be sent back. The stream is created on the first call and reused on later ones, so
 * one instance serves one exchange.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace XMPPLib.auth
{
    [AuthMethod(AuthMethods.GSSAPI, typeof(common.XMPPCredentialWindows))]
    class AuthGSSAPI : AuthMethodProcessor
    {
        private SSPIStream sspistream;

        public override string Challenge(string challenge, XMPPClient client, string hostname, bool complete)
        {
            if (complete)
                return null;

            byte[] bincha = challenge != null ? Convert.FromBase64String(challenge) : null;

            // The client side asks for credentials only once, on its first challenge, and aims the
            // stream at the given hostname.
            if (sspistream == null)
            {
                common.XMPPCredential cred = client.DoCredentialsRequest(this);
                sspistream = new SSPIStream(cred.Username, hostname, SSPIStream.Mode.Outbound);
            }

            byte[] ret = sspistream.Authenticate(bincha, out complete);
            return ret != null ? Convert.ToBase64String(ret) : null;
        }
        public override string ChallengeResponse(string response, XMPPClient client, XMPPServer server, System.Security.Cryptography.X509Certificates.X509Certificate clientcert, out bool complete)
        {
            byte[] binresp = response != null ? Convert.FromBase64String(response) : null;

            if (sspistream == null)
            {
                sspistream = new SSPIStream(null, null, SSPIStream.Mode.Inbound);
            }

            byte[] ret = sspistream.Authenticate(binresp, out complete);

            // When the handshake completes, the peer's Windows account name is read while
            // impersonating. The exchange fails with UnauthorizedAccessException unless the
            // credential validator accepts that name.
            if (complete)
            {
                string username;
                using (sspistream.Impersonate())
                    username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

                if (client.DoCredentialsValidate(GetServerAuthCredentialTypes(AuthMethods.GSSAPI), new common.XMPPCredentialWindows() { Username = username }) == null)
                    throw new UnauthorizedAccessException();
            }

            return ret != null ? Convert.ToBase64String(ret) : null;
        }
    }
}
