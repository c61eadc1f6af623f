using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using XMPPLib.auth;
using XMPPLib.common;
using XMPPLib.messages;

namespace XMPPLib
{
    /// <summary>
    /// One XMPP connection: accepted by XMPPServer, or opened and negotiated by Connect.
    /// </summary>
    public class XMPPClient : IDisposable
    {
        /// <summary>
        /// How long SendDisconnectAndWait waits for the peer to close its stream.
        /// </summary>
        private const int DISCONNECT_TIMEOUT = 5000;

        /// <summary>
        /// Asks the caller for the credentials to authenticate with: one of the types allowed, for
        /// one of the realms when any are named. Returning null refuses.
        /// </summary>
        public delegate XMPPCredential RequestCredentialsHandler(Type[] typesallowed, string[] realms);

        /// <summary>
        /// The elements of RFC 6120 client streams, StartTLS, SASL, XEP-0138 compression, binding
        /// and session.
        /// </summary>
        public static XMPPTypes XmppTypesCompatible { get; } = CreateCompatibleTypes();

        public Socket socket;
        public XMPPStream stream;
        /// <summary>
        /// Set when the peer's closing tag has been read.
        /// </summary>
        public ManualResetEvent instreamclosed = new ManualResetEvent(false);
        /// <summary>
        /// 1 once this side's closing tag has been written.
        /// </summary>
        public int outstreamclosed;

        public XMPPAddress LocalAddress { get; set; }
        public XMPPAddress RemoteAddress { get; set; }
        public XMPPTypes XmppTypes { get; private set; }

        public event XMPPServer.ValidateCredentialsHandler ValidateCredentials;
        public event RemoteCertificateValidationCallback ValidationCallback;
        public event RequestCredentialsHandler RequestCredentials;

        public XMPPClient()
            : this(XmppTypesCompatible)
        {
        }

        public XMPPClient(XMPPTypes xmpptypes)
        {
            XmppTypes = xmpptypes;
        }

        private static XMPPTypes CreateCompatibleTypes()
        {
            var types = new XMPPTypes();
            types.Add(Message.NsStream + "features", typeof(MessageStreamFeatures));
            types.Add(Message.NsStream + "error", typeof(MessageStreamError));
            types.Add(Message.NsTLS + "starttls", typeof(MessageTLSStart));
            types.Add(Message.NsTLS + "proceed", typeof(MessageTLSProceed));
            types.Add(Message.NsTLS + "failure", typeof(MessageTLSFailure));
            types.Add(Message.NsSASL + "auth", typeof(MessageSASLAuth));
            types.Add(Message.NsSASL + "challenge", typeof(MessageSASLChallenge));
            types.Add(Message.NsSASL + "response", typeof(MessageSASLResponse));
            types.Add(Message.NsSASL + "success", typeof(MessageSASLSuccess));
            types.Add(Message.NsSASL + "failure", typeof(MessageSASLFailure));
            types.Add(Message.NsSASL + "abort", typeof(MessageSASLAbort));
            types.Add(Message.NsCompress + "compress", typeof(MessageCompress));
            types.Add(Message.NsCompress + "compressed", typeof(MessageCompressed));
            types.Add(Message.NsCompress + "failure", typeof(MessageCompressFailure));
            types.Add(Message.NsClient + "iq", typeof(MessageIQ));
            return types;
        }

        /// <summary>
        /// Opens a TCP connection to host:port and negotiates the client side for address: StartTLS
        /// when offered and UseSSL (the certificate is checked through ValidationCallback), SASL
        /// with the first mechanism of the server's list that this library has, credentials from
        /// RequestCredentials, zlib compression when offered and AllowCompression, binding of
        /// address.Resource (the server picks one when it is null), then session. LocalAddress is
        /// the bound address afterwards. On failure the connection is closed and the exception
        /// (SASLException, StreamErrorException, DisconnectedException, ...) thrown.
        /// </summary>
        public void Connect(XMPPAddress address, string host, int port, bool UseSSL = true, bool AllowCompression = true)
        {
            try
            {
                try
                {
                    // Each address of the host in turn; the last one's failure is thrown.
                    IPAddress[] addresses = Dns.GetHostAddresses(host);
                    for (int i = 0; socket == null; i++)
                    {
                        var s = new Socket(addresses[i].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        try
                        {
                            s.Connect(addresses[i], port);
                            socket = s;
                        }
                        catch (SocketException)
                        {
                            s.Close();
                            if (i + 1 == addresses.Length) throw;
                        }
                    }
                    socket.NoDelay = true;
                    SetKeepAliveValues(socket, true, 15000u, 15000u);

                    var SSLneg = new states.StateSSLClient() { Enabled = UseSSL, Hostname = host };
                    SSLneg.ValidationCallback += GetValidationCallback();
                    var resbind = new states.StateBindingClient() { Resource = address.Resource };
                    var sessionbind = new states.StateSessionClient();
                    var statehandlers = new List<states.StateIdle>()
                    {
                        SSLneg,
                        new states.StateSASLClient(),
                        new states.StateCompressClient() { Enabled = AllowCompression },
                        resbind,
                        sessionbind
                    };

                    OpenStream(new NetworkStream(socket));
                    LocalAddress = address;

                    bool negotiated = false;
                    while (!negotiated)
                    {
                        instreamclosed.Reset();
                        outstreamclosed = 0;

                        XMPPAddress _to, _from;
                        string _id, _xmllang, _version;
                        stream.InitializeOutStream(new XMPPAddress(null, address.Server, null), address.BaseAddress, null, null);
                        stream.InitializeInStream(out _to, out _from, out _id, out _xmllang, out _version);
                        RemoteAddress = _from;

                        bool resetstream = false;
                        while (!resetstream && !negotiated)
                        {
                            Message input = stream.Read();
                            if (input == null) throw new DisconnectedException();
                            if (input is MessageStreamError) throw new StreamErrorException((MessageStreamError)input);

                            bool found = false;
                            foreach (states.StateIdle s in statehandlers)
                            {
                                try
                                {
                                    if (s.Enabled && s.ExecuteState(input, this))
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                catch (states.StateIdle.ResetStreamException)
                                {
                                    stream.ResetStream();
                                    resetstream = found = true;
                                    break;
                                }
                            }

                            // Features no state takes once bound: request the session when it is
                            // offered, else negotiation is over.
                            if (!found && input is MessageStreamFeatures && resbind.bindstate == states.StateBindingClient.BindState.Bound)
                            {
                                if ((input as MessageStreamFeatures).Session != null && sessionbind.sessionstate == states.StateSessionClient.SessionState.None)
                                    sessionbind.Start(this);
                                else
                                    negotiated = true;
                                found = true;
                            }
                            if (!found) throw new InvalidOperationException("Client was unable to continue the stream negotiation.");
                            if (sessionbind.sessionstate == states.StateSessionClient.SessionState.Bound) negotiated = true;
                        }
                    }
                }
                catch (IOException) { throw new DisconnectedException(); }
            }
            catch (Exception)
            {
                if (stream != null) SendDisconnectAndWait(true);
                else Dispose();
                throw;
            }
        }

        public void OpenStream(Stream basestream)
        {
            stream = new XMPPStream(this, basestream);
        }

        /// <summary>
        /// The check of the peer's certificate: ValidationCallback's answer, or, without handlers,
        /// whether the certificate has no policy errors.
        /// </summary>
        public RemoteCertificateValidationCallback GetValidationCallback()
        {
            return (sender, certificate, chain, errors) => ValidationCallback != null ? ValidationCallback(sender, certificate, chain, errors) : errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Writes this side's closing tag (once), waits at most DISCONNECT_TIMEOUT for the peer's,
        /// then closes the connection. With readtoend this call reads, and drops, the incoming
        /// elements itself; without it another thread's Read is expected to meet the closing tag.
        /// </summary>
        public void SendDisconnectAndWait(bool readtoend)
        {
            try
            {
                if (Interlocked.Exchange(ref outstreamclosed, 1) == 0)
                    stream.WriteEndStream();
                if (readtoend && !instreamclosed.WaitOne(0))
                    Task.Run(() => { while (stream.Read() != null) { } }).Wait(DISCONNECT_TIMEOUT);
                else
                    instreamclosed.WaitOne(DISCONNECT_TIMEOUT);
            }
            catch (Exception)
            {
                // The peer may be gone already; the connection is closed below all the same.
            }
            Dispose();
        }

        /// <summary>
        /// Asks RequestCredentials for credentials of a type the processor takes on the client
        /// side. Throws UnauthorizedAccessException when none are given.
        /// </summary>
        public XMPPCredential DoCredentialsRequest(AuthMethodProcessor processor, params string[] realms)
        {
            Type[] typesallowed = processor.GetClientAuthCredentialTypes();
            XMPPCredential credential = RequestCredentials?.Invoke(typesallowed, realms);
            if (credential == null || !typesallowed.Any(t => t.IsInstanceOfType(credential)))
                throw new UnauthorizedAccessException("No credentials were given for " + string.Join(", ", processor.GetAuthTypes()) + ".");
            return credential;
        }

        /// <summary>
        /// The stored credential ValidateCredentials gives for the supplied one, or null.
        /// </summary>
        public XMPPCredential DoCredentialsValidate(Type[] typesallowed, XMPPCredential supplied)
        {
            return ValidateCredentials?.Invoke(typesallowed, supplied);
        }

        /// <summary>
        /// Turns TCP keep-alive on or off, with the idle time and the probe interval in ms.
        /// </summary>
        public static void SetKeepAliveValues(Socket socket, bool on, uint time, uint interval)
        {
            byte[] values = new byte[12];
            BitConverter.GetBytes(on ? 1u : 0u).CopyTo(values, 0);
            BitConverter.GetBytes(time).CopyTo(values, 4);
            BitConverter.GetBytes(interval).CopyTo(values, 8);
            socket.IOControl(IOControlCode.KeepAliveValues, values, null);
        }

        public void Dispose()
        {
            if (socket != null) socket.Close();
        }
    }
}
