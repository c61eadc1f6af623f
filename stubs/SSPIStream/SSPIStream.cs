// Stand-in for SSPIStream, a wrapper of Windows' SSPI (the Negotiate/Kerberos security package)
// that AuthGSSAPI uses. Linux has no SSPI, so this plain replacement runs a token exchange of its
// own: the outbound side names the account and the target host with a fresh nonce, the inbound
// side accepts the account and answers with the nonce, which the outbound side checks. It proves
// nothing about the account: there is no ticket or secret. Impersonate can not change the
// thread's operating-system identity here, so during it WindowsIdentity.GetCurrent() is still the
// process's own account.
using System;
using System.Security.Cryptography;
using System.Text;

namespace XMPPLib.auth
{
    class SSPIStream
    {
        public enum Mode
        {
            Inbound,
            Outbound
        }

        private const string TOKEN_TAG = "SSPI-STAND-IN";

        private readonly string iUsername;
        private readonly string iHostname;
        private readonly Mode iMode;
        private string iNonce;
        private bool iComplete;

        /// <summary>
        /// Outbound: authenticates username to the service on hostname. Inbound: accepts a peer;
        /// both are null.
        /// </summary>
        public SSPIStream(string username, string hostname, Mode mode)
        {
            iUsername = username;
            iHostname = hostname;
            iMode = mode;
        }

        /// <summary>
        /// Takes the peer's token (null to start on the outbound side) and returns the token to
        /// send back; complete tells the context is established. Throws
        /// UnauthorizedAccessException for a token that is not part of this exchange.
        /// </summary>
        public byte[] Authenticate(byte[] input, out bool complete)
        {
            string[] parts = input == null ? null : Encoding.UTF8.GetString(input).Split('\0');
            byte[] output;
            if (iMode == Mode.Outbound && input == null)
            {
                byte[] nonce = new byte[16];
                using (var rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(nonce);
                iNonce = Convert.ToBase64String(nonce);
                output = Encoding.UTF8.GetBytes(TOKEN_TAG + "\0" + iUsername + "\0" + iHostname + "\0" + iNonce);
            }
            else if (iMode == Mode.Outbound)
            {
                if (parts.Length != 2 || parts[0] != TOKEN_TAG || parts[1] != iNonce)
                    throw new UnauthorizedAccessException("The server's token does not answer this client's.");
                iComplete = true;
                output = new byte[0];
            }
            else
            {
                if (parts == null || parts.Length != 4 || parts[0] != TOKEN_TAG || parts[1].Length == 0)
                    throw new UnauthorizedAccessException("The client's token is not valid.");
                iComplete = true;
                output = Encoding.UTF8.GetBytes(TOKEN_TAG + "\0" + parts[3]);
            }
            complete = iComplete;
            return output;
        }

        /// <summary>
        /// Acts as the authenticated client until disposed (here: only checks that there is one).
        /// </summary>
        public IDisposable Impersonate()
        {
            if (iMode != Mode.Inbound || !iComplete)
                throw new InvalidOperationException("No client has been authenticated.");
            return new Impersonation();
        }

        private class Impersonation : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
