/*
 * Handles STARTTLS on the server. On a start request, it replies proceed on the plain stream and
 * wraps the base stream in an SslStream that uses ValidationCallback. It then authenticates with
 * ServerCert, allowing TLS 1.0 to 1.2 and checking revocation. It records the client certificate,
 * swaps the stream and throws ResetStreamException. When UseSSL is Always, any other message
 * received before TLS throws.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using XMPPLib.messages;
using XMPPLib.common;
using System;

namespace XMPPLib.states
{
    class StateSSLServer : StateIdle
    {
        public enum SSLState
        {
            None,
            SSL
        }

        public SSLState sslstate = SSLState.None;

        public X509Certificate ServerCert;

        public bool RequireClientCert = true;

        public X509Certificate RemoteCertificate;

        public XMPPServer.SSLUses UseSSL = XMPPServer.SSLUses.Optional;

        public event RemoteCertificateValidationCallback ValidationCallback;

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            if (message is MessageTLSStart)
            {
                // A start request after TLS is already up falls through and returns false.
                if (sslstate != SSLState.SSL)
                {
                    var result = new MessageTLSProceed();
                    // Proceed must go out before the handshake, because the peer waits for it
                    // before starting TLS.
                    client.stream.Write(result);

                    var sslstream = new SslStream(client.stream.BaseStream, false, ValidationCallback);

                    SslProtocols sslprotocol = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

                    // The handshake blocks until it finishes and throws if it fails. With
                    // RequireClientCert true, the client must present a certificate.
                    sslstream.AuthenticateAsServer(ServerCert, RequireClientCert, sslprotocol, true);

                    if (!sslstream.IsAuthenticated) throw new AccessViolationException();

                    RemoteCertificate = sslstream.RemoteCertificate;

                    client.stream.ResetStream(sslstream);

                    sslstate = SSLState.SSL;
                    throw new ResetStreamException();
                }
            }
            else
            {
                // This check runs for every non-start message, so when TLS is required the first
                // message of any other kind ends the session.
                if (sslstate != SSLState.SSL && UseSSL == XMPPServer.SSLUses.Always) throw new AccessViolationException("SSL/TLS is required on this server and the client did not present.");

                if (message is MessageTLSFailure)
                {
                    throw new InvalidOperationException("Unable to secure TLS stream.");
                }
            }
            return false;
        }
    }
}
