/*
 * Runs the server side of an XMPP connection: a TCP listener accepts sockets, wraps each in an
 * XMPPClient, and then negotiates the stream. Callers must call Start first, then Accept, or
 * AcceptTCP followed by Negotiate, and finally Stop. Negotiate feeds incoming stanzas to a fixed
 * chain of state handlers for TLS, SASL, compression, resource binding and session, advertising
 * features again after each change. NegotiateServerless runs only the TLS handler. The listener
 * socket is the one piece of state shared between calls, and the public configuration fields are
 * read fresh by each negotiation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

using XMPPLib.auth;
using XMPPLib.common;
using System.Xml;
using System.Xml.Schema;
using XMPPLib.messages;
using System.Threading.Tasks;

namespace XMPPLib
{
    public class XMPPServer
    {
        /// <summary>
        /// The incoming stream header's version must equal this value. A header with no version is
        /// accepted.
        /// </summary>
        private const string SUPPORTED_VERSION = "1.0";


        /// <summary>
        /// Never leaves TLS out of the features, Optional offers it without forcing it, and Always
        /// offers it with ForceSSL set. Serverless negotiation rejects Optional.
        /// </summary>
        public enum SSLUses
        {
            Never,
            Optional,
            Always
        }
        

        /// <summary>
        /// When true, Start requires an IPv6 address and clears IPv6Only, so one socket takes both
        /// IPv4 and IPv6 clients.
        /// </summary>
        public bool DualStack;
        private X509Certificate iServerCertificate;
        /// <summary>
        /// Accepted sockets get NoDelay set to the opposite of this flag.
        /// </summary>
        public bool UseNagleAlgorithm;

        public XMPPAddress LocalAddress { get; set; }
        public X509Certificate ServerCertificate
        {
            get
            {
                return iServerCertificate;
            }
            set
            {
                iServerCertificate = value;
            }
        }
        /// <summary>
        /// Advertised in this order, with underscores turned into hyphens, so SCRAM_SHA_1 goes out
        /// as SCRAM-SHA-1. EXTERNAL is left out until TLS is up.
        /// </summary>
        public AuthMethods[] AuthMethodsAllowed = new AuthMethods[] { AuthMethods.EXTERNAL, AuthMethods.SCRAM_SHA_1, AuthMethods.DIGEST_MD5, AuthMethods.PLAIN };
        public string[] AuthenticationRealms { get; set; }
        /// <summary>
        /// Used only by Negotiate; serverless negotiation always passes false to the TLS state.
        /// </summary>
        public bool RequireClientCertificate;
        public bool AllowCompression;
        public SSLUses UseSSL = SSLUses.Optional;
        /// <summary>
        /// When null, the SASL mechanism list carries Environment.MachineName instead.
        /// </summary>
        public string Hostname { get; set; }
        public XMPPTypes XmppTypes { get; set; }

        public XMPPServer()
        {
            // Each accepted XMPPClient is built with this server's XmppTypes.
            XmppTypes = (XMPPTypes)XMPPClient.XmppTypesCompatible.Clone();
        }
        public XMPPServer(XMPPTypes xmpptypes)
        {
            XmppTypes = (XMPPTypes)xmpptypes.Clone();
        }
        public void StartServerless(XMPPAddress details)
        { // Calls Start() with some specific settings.
            Start(details, IPAddress.Any, 5268, true);
        }


        /// <summary>
        /// A null listener means not listening. ListenAddress dereferences it, so read it only
        /// while IsListening is true.
        /// </summary>
        private Socket listener;

        public bool IsListening { get { return listener != null; } }
        public EndPoint ListenAddress { get { return listener.LocalEndPoint; } }

        public event RemoteCertificateValidationCallback ValidationCallback;
        public delegate XMPPCredential ValidateCredentialsHandler(Type[] typesallowed, XMPPCredential supplied);
        public event ValidateCredentialsHandler ValidateCredentials;

        /// <summary>
        /// Scans the executing assembly for subclasses of AuthMethodProcessor and reads each
        /// class's AuthMethodAttribute. It yields a method whenever the attribute's credential
        /// types share at least one type with the argument. The scan runs lazily, and two
        /// attributes naming the same method yield it twice.
        /// </summary>
        public static IEnumerable<AuthMethods> AuthMethodsFromTypes(IEnumerable<Type> credentialtypes)
        { // Turns a list of Account Types into a list of AuthMethods that those accounts fit.
            foreach (Type t in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsSubclassOf(typeof(AuthMethodProcessor))))
                foreach (Attribute a in t.GetCustomAttributes(typeof(AuthMethodAttribute), false))
                    if (((AuthMethodAttribute)a).ServerAuthCredentialTypes.Intersect(credentialtypes).Any()) // Find AuthMethods that have a common supported credential type 
                        yield return ((AuthMethodAttribute)a).Method;
        }

        /// <summary>
        /// Throws before touching any socket if already listening, or if DualStack is set with a
        /// non-IPv6 address. Any failure after that goes through Stop, so the socket is released
        /// and IsListening is false before the exception propagates.
        /// </summary>
        public void Start(XMPPAddress details, IPAddress addr, int port, bool RunMDNS = true)
        {
            if (IsListening) throw new InvalidOperationException("This XMPPServer is already listening.");
            if (DualStack && addr.AddressFamily != AddressFamily.InterNetworkV6) throw new InvalidOperationException("If the DualStack property to true, this server must listen on IPv6 addresses.");

            try
            {
                LocalAddress = details;

                listener = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                if (DualStack) listener.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
                listener.Bind(new IPEndPoint(addr, port));
                // A backlog of 10 pending connections.
                listener.Listen(10);
                if (RunMDNS) throw new NotSupportedException();
            }
            catch
            {
                Stop();
                throw;
            }
        }
        /// <summary>
        /// Blocks until a socket arrives. If Negotiate fails, it has already disposed or
        /// disconnected the client before the exception reaches the caller.
        /// </summary>
        public XMPPClient Accept()
        { // Accept a client connecting to the server and negotiate the connection
            XMPPClient client = AcceptTCP();
            Negotiate(client);
            return client;
        }
        public XMPPClient AcceptServerless()
        { // Accept a client connecting to the server and negotiate the connection
            XMPPClient client = AcceptTCP();
            NegotiateServerless(client);
            return client;
        }

        /// <summary>
        /// Blocks on the async version and unwraps the AggregateException, so callers see the
        /// original exception type.
        /// </summary>
        public XMPPClient AcceptTCP()
        { // Accept a client connecting to the server
            Task<XMPPClient> t = AcceptTCPAsync(CancellationToken.None);
            try { return t.Result; }
            catch (AggregateException e) { throw e.InnerException; }
        }

        public async Task<XMPPClient> AcceptTCPAsync(CancellationToken cancel)
        { // Accept a client connecting to the server
            XMPPClient client = new XMPPClient(XmppTypes);
            try
            {
                try
                {
                    // EndAccept goes through listener?., so if Stop has already cleared the
                    // listener the result is null. The next line turns that null into
                    // OperationCanceledException.
                    client.socket = await Task.Factory.FromAsync(listener.BeginAccept(null, null), (result) => // This sets client.socket
                        {
                            return listener?.EndAccept(result);
                        });
                    if (client.socket == null) throw new OperationCanceledException();

                    // The token is checked only after an accept completes; it does not interrupt
                    // an accept that is still waiting.
                    cancel.ThrowIfCancellationRequested();
                    client.socket.NoDelay = !UseNagleAlgorithm;
                    XMPPClient.SetKeepAliveValues(client.socket, true, 15000u, 15000u);
                }
                catch (SocketException e) when (e.ErrorCode == (int)SocketError.Interrupted) // WSACancelBlockingCall
                { //Socket was closed
                    // An interrupted accept after the socket is closed is passed on unchanged, and
                    // the outer catch still disposes the client.
                    throw;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                // These add the server's current delegate lists. Because delegates are immutable,
                // handlers subscribed to the server later do not reach this client.
                client.ValidateCredentials += ValidateCredentials;
                client.ValidationCallback += ValidationCallback;
            }
            catch
            {
                // Any failure disposes the half-built client, so the accepted socket is not left
                // open.
                client.Dispose();
                throw;
            }

            return client;
        }
        /// <summary>
        /// Handlers are listed in the order TLS, SASL, compression, binding, session. For each
        /// stanza, the first enabled handler whose ExecuteState returns true consumes it, so this
        /// order sets priority.
        /// </summary>
        public void Negotiate(XMPPClient client)
        { // Negotiates the connection
            List<states.StateIdle> statehandlers;

            try
            {
                statehandlers = new List<states.StateIdle>();

                var SSLneg = new states.StateSSLServer()
                {
                    RequireClientCert = RequireClientCertificate,
                    ServerCert = iServerCertificate,
                    UseSSL = UseSSL
                };
                SSLneg.ValidationCallback += client.GetValidationCallback();
                statehandlers.Add(SSLneg);

                var SASLneg = new states.StateSASLServer(this);
                statehandlers.Add(SASLneg);

                var COMPRESSneg = new states.StateCompressServer();
                statehandlers.Add(COMPRESSneg);

                var resbind = new states.StateBindingServer();
                statehandlers.Add(resbind);

                var sessionbind = new states.StateSessionServer();
                statehandlers.Add(sessionbind);

                // The stream must be opened on the socket before any header is read.
                client.OpenStream(new NetworkStream(client.socket));
                client.LocalAddress = new XMPPAddress(null, ((XMPPAddress)LocalAddress.Clone()).Server, null); // Keeps only the server part.

                try
                {
                    bool negotiated = false;
                    // Each pass handles one XML stream. A handler that throws
                    // ResetStreamException, for example after TLS or SASL succeeds, sends control
                    // back here to read a fresh header and answer it.
                    while (!negotiated)
                    {
                        // Clears the closed markers left by the previous stream, so its end does
                        // not look like an end of the new one.
                        client.instreamclosed.Reset();

                        XMPPAddress _to, _from;
                        string _id;
                        string _xmllang;
                        string _version;

                        // The peer's header is read first, and the reply is addressed to its
                        // 'from' with a freshly generated ID.
                        client.stream.InitializeInStream(out _to, out _from, out _id, out _xmllang, out _version);
                        client.outstreamclosed = 0;
                        client.stream.InitializeOutStream(_from, client.LocalAddress, Message.GenerateID(), null);

                        // A missing or empty 'to' is accepted. Otherwise only the base addresses
                        // must match; a mismatch sends host-unknown and then throws.
                        if (!String.IsNullOrEmpty(_to) && _to.BaseAddress != client.LocalAddress.BaseAddress)
                        {
                            client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.HostUnknown);
                            throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.HostUnknown);
                        }
                        client.RemoteAddress = _from;
                        // For example, a header with version 0.9 gets unsupported-version, while
                        // one with no version attribute passes.
                        if (_version != null && _version != SUPPORTED_VERSION)
                        {
                            client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.UnsupportedVersion);
                            throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.UnsupportedVersion);
                        }

                        // resetstream restarts the header exchange, resendfeatures rebuilds
                        // features on the same stream, and found records whether the last stanza
                        // was claimed.
                        bool resetstream = false;
                        bool resendfeatures = true;
                        bool found = true;

                        while (resendfeatures)
                        {
                            resendfeatures = false;
                            // Copied each round so the SASL state can use the certificate from a
                            // finished TLS handshake, as EXTERNAL needs.
                            SASLneg.ClientCertificateUsed = SSLneg.RemoteCertificate;

                            // With default settings on a fresh connection, this offers TLS without
                            // forcing it and mechanisms SCRAM-SHA-1, DIGEST-MD5 and PLAIN, with
                            // EXTERNAL dropped because TLS is not up. After authentication,
                            // mechanisms become null, and binding is offered until bound.
                            // Compression is offered only if AllowCompression is set and the
                            // stream is not yet compressed.
                            MessageStreamFeatures output = new MessageStreamFeatures()
                            {
                                SSL = SSLneg.sslstate == states.StateSSLServer.SSLState.SSL || UseSSL == SSLUses.Never ? null : new MessageTLSStart() { ForceSSL = (UseSSL == SSLUses.Always) },
                                CompressionMechanisms = SASLneg.saslstate == states.StateSASLServer.SASLState.Authenticated && COMPRESSneg.compressstate != states.StateCompressServer.CompressState.Compressed && AllowCompression ? COMPRESSneg.CompressMethodsAllowed.Select(x => x.ToString()).ToArray() : null,
                                Binding = SASLneg.saslstate == states.StateSASLServer.SASLState.Authenticated && resbind.bindstate != states.StateBindingServer.BindState.Bound ? new MessageBind() : null,
                                SASLMechanisms = new MessageStreamFeatures.SASLMechanismList()
                                {
                                    Mechanisms = SASLneg.saslstate != states.StateSASLServer.SASLState.Authenticated
                                        ? AuthMethodsAllowed
                                            .Select(x => x.ToString().Replace('_', '-'))
                                            .Where(x => x != AuthMethods.EXTERNAL.ToString() || SSLneg.sslstate == states.StateSSLServer.SSLState.SSL)
                                            .ToArray()
                                        : null,
                                    Hostname = Hostname ?? Environment.MachineName
                                },
                                Session = sessionbind.sessionstate != states.StateSessionServer.SessionState.Bound ? new object() : null
                            };

                            client.stream.Write(output);

                            found = true;
                            // Reads stanzas until one goes unclaimed, a handler asks for a reset
                            // or a resend, or the session state becomes Bound.
                            while (found && !resetstream && !resendfeatures && sessionbind.sessionstate != states.StateSessionServer.SessionState.Bound)
                            {
                                Message input = client.stream.Read();
                                if (input is MessageStreamError)
                                {
                                    throw new StreamErrorException((MessageStreamError)input);
                                }

                                // Stays false unless some enabled handler returns true for this
                                // stanza.
                                found = false;

                                foreach (states.StateIdle s in statehandlers)
                                {
                                    try
                                    {
                                        if (s.Enabled && s.ExecuteState(input, client))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    catch (states.StateIdle.ResetStreamException)
                                    {
                                        // The stream is reset here, before the outer loop reads
                                        // the new header.
                                        client.stream.ResetStream();
                                        resetstream = true;
                                        break;
                                    }
                                    catch (states.StateIdle.ResendFeaturesException)
                                    {
                                        resendfeatures = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // If the session was already bound when a features round began, the read
                        // loop is skipped and found stays true, so negotiation ends normally.
                        if (resetstream) continue;
                        // An unclaimed stanza ends up in the general catch below, which reports
                        // internal-server-error to the peer.
                        if (!found) throw new InvalidOperationException("Server was unable to determine when the stream initialization has finished.");
                        negotiated = true;
                    }
                }
                catch (StreamErrorException)
                {
                    throw;
                }
                catch (Exception e) when (e is AccessViolationException || e is UnauthorizedAccessException)
                {
                    // A state signals a refused login with AccessViolationException (TLS) or
                    // UnauthorizedAccessException (SASL); it is reported to the peer as not-authorized.
                    client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.NotAuthorized);
                    throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.NotAuthorized);
                }
                catch (IOException)
                {
                    // Passed on so the outer IOException catch can dispose the client and throw
                    // DisconnectedException.
                    throw;
                }
                catch (System.Security.Authentication.AuthenticationException)
                {
                    throw;
                } // I'm relying on the states to send stream errors on their own.
                catch (XmlException)
                {
                    // Malformed input gets invalid-xml before the stream error is raised locally.
                    client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.InvalidXml);
                    throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.InvalidXml);
                }
                catch (Exception)
                {
                    // The stream can be null if opening it failed, in which case nothing is
                    // written.
                    if (client.stream != null) client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.InternalServerError);
                    throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.InternalServerError);
                }
            }
            catch (IOException) { client.Dispose(); throw new DisconnectedException(); }
            catch (Exception)
            {
                // Reached by every failure except IOException, including the StreamErrorExceptions
                // raised above. A disconnect is sent and awaited before the exception is rethrown.
                client.SendDisconnectAndWait(true);
                throw;
            }
        }

        /// <summary>
        /// Rejects SSLUses.Optional before any I/O. Only the TLS handler takes part, and no SASL,
        /// compression or binding is offered.
        /// </summary>
        public void NegotiateServerless(XMPPClient client)
        { // Negotiates the serverless connection
            List<states.StateIdle> statehandlers;

            if (UseSSL == SSLUses.Optional) throw new InvalidOperationException("SSL can not be optional on serverless connections.");
            try
            {
                statehandlers = new List<states.StateIdle>();

                var SSLneg = new states.StateSSLServer()
                {
                    RequireClientCert = false,
                    ServerCert = iServerCertificate,
                    UseSSL = UseSSL
                };
                SSLneg.ValidationCallback += client.GetValidationCallback();
                statehandlers.Add(SSLneg);


                client.OpenStream(new NetworkStream(client.socket));
                // Unlike Negotiate, this keeps the whole local address, and 'to' is compared
                // against all of it, not just its base.
                client.LocalAddress = (XMPPAddress)LocalAddress.Clone();

                try
                {
                    bool negotiated = false;
                    while (!negotiated)
                    {
                        client.instreamclosed.Reset();

                        XMPPAddress _to, _from;
                        string _id;
                        string _xmllang;
                        string _version;

                        client.stream.InitializeInStream(out _to, out _from, out _id, out _xmllang, out _version);
                        client.outstreamclosed = 0;
                        client.stream.InitializeOutStream(_from, client.LocalAddress, Message.GenerateID(), null);

                        if (!String.IsNullOrEmpty(_to) && _to != client.LocalAddress)
                        {
                            client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.HostUnknown);
                            throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.HostUnknown);
                        }
                        client.RemoteAddress = _from;
                        if (_version != null && _version != SUPPORTED_VERSION)
                        {
                            client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.UnsupportedVersion);
                            throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.UnsupportedVersion);
                        }

                        bool resetstream = false;
                        // Each pass writes the features again. A stanza the TLS handler does not
                        // claim is ignored, and the loop resends features and reads again.
                        while (!resetstream)
                        {
                            MessageStreamFeatures output = new MessageStreamFeatures()
                            {
                                SSL = UseSSL == SSLUses.Never || SSLneg.sslstate == states.StateSSLServer.SSLState.SSL ? null : new MessageTLSStart() { ForceSSL = (UseSSL == SSLUses.Always) },
                                CompressionMechanisms = null,
                                SASLMechanisms = null,
                            };

                            client.stream.Write(output);

                            // With Never, negotiation ends right after the first features. With
                            // Always, it ends on the pass after the TLS reset, once the state
                            // reports SSL.
                            if (UseSSL == SSLUses.Never || SSLneg.sslstate == states.StateSSLServer.SSLState.SSL)
                            {
                                negotiated = true;
                                break;
                            }

                            Message input = client.stream.Read();
                            if (input is MessageStreamError)
                            {
                                throw new StreamErrorException((MessageStreamError)input);
                            }

                            foreach (states.StateIdle s in statehandlers)
                            {
                                try
                                {
                                    if (s.Enabled && s.ExecuteState(input, client))
                                    {
                                        break;
                                    }
                                }
                                catch (states.StateIdle.ResetStreamException)
                                {
                                    client.stream.ResetStream();
                                    resetstream = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (StreamErrorException)
                {
                    throw;
                }
                catch (AccessViolationException)
                {
                    // Only AccessViolationException is mapped to not-authorized here, because no
                    // SASL state takes part.
                    client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.NotAuthorized);
                    throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.NotAuthorized);
                }
                catch (System.Security.Authentication.AuthenticationException)
                {
                    throw;
                } // I'm relying on the states to send stream errors on their own.
                catch (XmlException)
                {
                    client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.InvalidXml);
                    throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.InvalidXml);
                }
                catch (Exception)
                {
                    if (client.stream != null) client.stream.WriteStreamError(MessageStreamError.StreamErrorSummarys.InternalServerError);
                    throw new StreamErrorException(MessageStreamError.StreamErrorSummarys.InternalServerError);
                }
            }
            catch (IOException) { client.Dispose(); throw new DisconnectedException(); }
            catch (Exception)
            {
                // Same as Negotiate: non-IO failures send a disconnect and wait before rethrowing.
                client.SendDisconnectAndWait(true);
                throw;
            }
        }

        public void Stop()
        { // Stops listening on the TCP port.
            // After this, IsListening is false, so Start can be called again.
            if (listener != null)
            {
                listener.Dispose();
                listener = null;
            }
        }
    }
}
