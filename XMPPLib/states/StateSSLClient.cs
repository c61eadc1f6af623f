/*
 * Runs the client side of STARTTLS. When the features offer TLS, it asks to start it. On the
 * server's proceed, it wraps the connection in an SslStream, completes the handshake against
 * Hostname and swaps the stream in before throwing ResetStreamException. A TLS failure message
 * throws in any state.
 */
using System.Net.Security;
using System.Security.Authentication;
using XMPPLib.messages;

namespace XMPPLib.states
{
    class StateSSLClient : StateIdle
    {
        public enum SSLState
        {
            None,
            Requested,
            SSL
        }

        public SSLState sslstate = SSLState.None;

        /// <summary>
        /// The name the server's certificate must carry.
        /// </summary>
        public string Hostname;

        /// <summary>
        /// Read once, at the handshake. With no handler the delegate is null, and SslStream then
        /// applies its default certificate checks.
        /// </summary>
        public event RemoteCertificateValidationCallback ValidationCallback;

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            if (message is MessageStreamFeatures && (message as MessageStreamFeatures).SSL != null && sslstate == SSLState.None)
            {
                client.stream.Write(new MessageTLSStart());
                sslstate = SSLState.Requested;
                return true;
            }
            if (message is MessageTLSProceed && sslstate == SSLState.Requested)
            {
                var sslstream = new SslStream(client.stream.BaseStream, false, ValidationCallback);
                // Blocks for the whole handshake. TLS 1.0 to 1.2 are allowed, and no client
                // certificates are offered.
                sslstream.AuthenticateAsClient(Hostname, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);

                client.stream.ResetStream(sslstream);
                // The state is set before the throw, so a repeated proceed is ignored.
                sslstate = SSLState.SSL;
                throw new ResetStreamException();
            }
            if (message is MessageTLSFailure)
            {
                throw new AuthenticationException("The server was unable to start TLS.");
            }
            return false;
        }
    }
}
