/*
 * Tests XMPPServer and XMPPClient end to end over loopback sockets, and tests the SASL mechanism
 * processors on their own. StartServer listens on a free port for the domain localhost and answers
 * credential checks. NewClient supplies bob's credentials and trusts only the certificate loaded
 * from server.pfx beside this source file. Networked tests run inside WithTimeout, accept on a
 * background task while connecting on the test's thread, and stop the server in finally. The SCRAM
 * and DIGEST-MD5 tests compute the expected protocol values with the framework's crypto classes
 * and compare them with the processors' output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using XMPPLib;
using XMPPLib.auth;
using XMPPLib.common;
using XMPPLib.messages;
using Xunit;

namespace Tests.XMPPLib
{
    /// <summary>
    /// XMPPServer against XMPPClient (or a peer written with XMPPStream or raw XML) over loopback.
    /// </summary>
    public class XMPPLibTests
    {
        /// <summary>
        /// Thirty seconds, the limit WithTimeout gives each networked test.
        /// </summary>
        private const int TIMEOUT = 30000;
        private const string PASSWORD = "s3cret";

        /// <summary>
        /// Loaded once for the class from server.pfx with its password. Both the server's TLS and
        /// the client's validation callback use it.
        /// </summary>
        private static readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(Here(), "server.pfx"), "xmpplib");

        /// <summary>
        /// CallerFilePath supplies the source file's path when compiled, so server.pfx must be in
        /// that directory when the tests run.
        /// </summary>
        private static string Here([CallerFilePath] string file = null)
        {
            return Path.GetDirectoryName(file);
        }

        /// <summary>
        /// Runs the body on another thread and fails when it does not end in time.
        /// </summary>
        private static void WithTimeout(Action body)
        {
            // The body runs on a pool thread. Wait rethrows its failure wrapped in an
            // AggregateException; after a timeout the body keeps running.
            Task task = Task.Run(body);
            Assert.True(task.Wait(TIMEOUT), "Timed out.");
        }

        /// <summary>
        /// Returns a T thrown directly, or one wrapped once in an AggregateException as Task.Wait
        /// and Result wrap it. Any other exception propagates, and no exception at all fails the
        /// test.
        /// </summary>
        private static T Catch<T>(Action body) where T : Exception
        {
            try { body(); }
            catch (AggregateException e) when (e.InnerException is T) { return (T)e.InnerException; }
            catch (T e) { return e; }
            throw new Xunit.Sdk.XunitException("No " + typeof(T).Name + " was thrown.");
        }

        /// <summary>
        /// A server for localhost on 127.0.0.1; bob@localhost has PASSWORD, GSSAPI accounts pass.
        /// </summary>
        private static XMPPServer StartServer(out int port)
        {
            var server = new XMPPServer() { ServerCertificate = Certificate };
            // A Windows credential is passed back as it is. bob@localhost gets a plain credential
            // carrying PASSWORD for the server to check against, and any other user gets null.
            server.ValidateCredentials += (types, supplied) =>
                supplied is XMPPCredentialWindows ? supplied
                : supplied.Username == "bob@localhost" ? new XMPPCredentialPlain() { Username = supplied.Username, Realm = supplied.Realm, AuthzID = supplied.AuthzID, Password = PASSWORD }
                : null;
            // Port 0 lets the system choose, and ListenAddress gives the port actually bound. mDNS
            // stays off.
            server.Start(new XMPPAddress(null, "localhost", null), IPAddress.Loopback, 0, RunMDNS: false);
            port = ((IPEndPoint)server.ListenAddress).Port;
            return server;
        }

        private static XMPPClient NewClient(string password)
        {
            var client = new XMPPClient();
            // The client offers a Windows credential when that type is among those requested (the
            // GSSAPI case), and otherwise a plain credential with the given password.
            client.RequestCredentials += (types, realms) =>
                types.Contains(typeof(XMPPCredentialWindows)) ? new XMPPCredentialWindows() { Username = "bob" }
                : (XMPPCredential)new XMPPCredentialPlain() { Username = "bob@localhost", Password = password };
            // The certificate is trusted when its hash equals the test certificate's hash,
            // whatever chain errors are reported.
            client.ValidationCallback += (sender, certificate, chain, errors) => certificate.GetCertHashString() == Certificate.GetCertHashString();
            return client;
        }

        public static IEnumerable<object[]> Combinations()
        {
            // Four mechanisms with TLS on or off and compression on or off give 16 cases.
            foreach (AuthMethods method in new[] { AuthMethods.PLAIN, AuthMethods.DIGEST_MD5, AuthMethods.SCRAM_SHA_1, AuthMethods.GSSAPI })
                foreach (bool tls in new[] { false, true })
                    foreach (bool compress in new[] { false, true })
                        yield return new object[] { method, tls, compress };
        }

        [Theory]
        [MemberData(nameof(Combinations))]
        public void ConnectNegotiatesWithServer(AuthMethods method, bool tls, bool compress)
        {
            WithTimeout(() =>
            {
                int port;
                XMPPServer server = StartServer(out port);
                server.AuthMethodsAllowed = new[] { method };
                server.UseSSL = tls ? XMPPServer.SSLUses.Optional : XMPPServer.SSLUses.Never;
                server.AllowCompression = compress;
                try
                {
                    // Accept blocks until a client arrives, so it runs on a task started before
                    // Connect.
                    Task<XMPPClient> accept = Task.Run(() => server.Accept());
                    XMPPClient client = NewClient(PASSWORD);
                    client.Connect(new XMPPAddress("bob", "localhost", "desk"), "127.0.0.1", port, UseSSL: tls, AllowCompression: compress);
                    XMPPClient accepted = accept.Result;

                    Assert.Equal("bob@localhost/desk", (string)client.LocalAddress);
                    Assert.Equal("bob@localhost/desk", (string)accepted.RemoteAddress);
                    Assert.Equal("localhost", (string)client.RemoteAddress);
                    // Compression is expected to wrap whatever lies below it, so StreamRWJoin is
                    // the base stream whenever compression is on, TLS or not.
                    string streamtype = compress ? "StreamRWJoin" : tls ? "SslStream" : "NetworkStream";
                    Assert.Equal(streamtype, client.stream.BaseStream.GetType().Name);
                    Assert.Equal(streamtype, accepted.stream.BaseStream.GetType().Name);

                    // A stanza each way after negotiation.
                    client.stream.Write(new MessageIQ() { Type = MessageIQ.IQTypes.Get, Id = "q1", To = "localhost" });
                    var request = Assert.IsType<MessageIQ>(accepted.stream.Read());
                    Assert.Equal(MessageIQ.IQTypes.Get, request.Type);
                    Assert.Equal("q1", request.Id);
                    accepted.stream.Write(new MessageIQ() { Type = MessageIQ.IQTypes.Result, Id = request.Id });
                    var reply = Assert.IsType<MessageIQ>(client.stream.Read());
                    Assert.Equal(MessageIQ.IQTypes.Result, reply.Type);

                    // The server side sees the client's closing tag and closes its own.
                    Task serverside = Task.Run(() =>
                    {
                        // Read returns null once the client's closing tag arrives; the server side
                        // then sends its own closing tag without waiting.
                        Assert.Null(accepted.stream.Read());
                        accepted.SendDisconnectAndWait(false);
                    });
                    var started = DateTime.UtcNow;
                    // The client's closing call must return within 4 seconds with the in-stream
                    // closed event already set, which means the server's closing tag arrived.
                    client.SendDisconnectAndWait(true);
                    Assert.True(client.instreamclosed.WaitOne(0));
                    Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(4));
                    serverside.Wait();
                    // After both sides close, the client's socket is expected to be disconnected.
                    Assert.False(client.socket.Connected);
                }
                finally
                {
                    server.Stop();
                }
            });
        }

        [Fact]
        public void BindingWithoutResourceGetsOneGenerated()
        {
            WithTimeout(() =>
            {
                int port;
                XMPPServer server = StartServer(out port);
                try
                {
                    Task<XMPPClient> accept = Task.Run(() => server.Accept());
                    XMPPClient client = NewClient(PASSWORD);
                    // Binding with a null resource; the server must assign one, and both ends must
                    // agree on the full address.
                    client.Connect(new XMPPAddress("bob", "localhost", null), "127.0.0.1", port, UseSSL: false, AllowCompression: false);
                    XMPPClient accepted = accept.Result;

                    Assert.False(string.IsNullOrEmpty(client.LocalAddress.Resource));
                    Assert.Equal("bob@localhost", (string)client.LocalAddress.BaseAddress);
                    Assert.Equal(client.LocalAddress, accepted.RemoteAddress);
                    client.Dispose();
                    accepted.Dispose();
                }
                finally
                {
                    server.Stop();
                }
            });
        }

        [Theory]
        [InlineData(AuthMethods.PLAIN, "wrong")]
        [InlineData(AuthMethods.DIGEST_MD5, "wrong")]
        [InlineData(AuthMethods.SCRAM_SHA_1, "wrong")]
        [InlineData(AuthMethods.DIGEST_MD5, null)]
        [InlineData(AuthMethods.GSSAPI, null)]
        public void RefusedLoginFailsBothSides(AuthMethods method, string password)
        {
            WithTimeout(() =>
            {
                int port;
                XMPPServer server = StartServer(out port);
                server.AuthMethodsAllowed = new[] { method };
                server.UseSSL = XMPPServer.SSLUses.Never;
                if (password == null)
                    server.ValidateCredentials += (types, supplied) => null; // the last handler answers: refused
                try
                {
                    Task<XMPPClient> accept = Task.Run(() => server.Accept());
                    XMPPClient client = NewClient(password ?? PASSWORD);
                    // The client must see a SASL NotAuthorized failure, and the server's Accept a
                    // NotAuthorized stream error.
                    var failure = Catch<SASLException>(() => client.Connect(new XMPPAddress("bob", "localhost", "desk"), "127.0.0.1", port, false, false));
                    Assert.Equal(MessageSASLFailure.SASLErrorSummarys.NotAuthorized, failure.Failure.ErrorSummary);
                    var error = Catch<StreamErrorException>(() => accept.Wait());
                    Assert.Equal(MessageStreamError.StreamErrorSummarys.NotAuthorized, error.ErrorSummary);
                }
                finally
                {
                    server.Stop();
                }
            });
        }

        [Fact]
        public void UntrustedServerCertificateFailsTLS()
        {
            WithTimeout(() =>
            {
                int port;
                XMPPServer server = StartServer(out port);
                try
                {
                    Task<XMPPClient> accept = Task.Run(() => server.Accept());
                    var client = new XMPPClient(); // no ValidationCallback: the self-signed certificate is refused
                    client.RequestCredentials += (types, realms) => new XMPPCredentialPlain() { Username = "bob@localhost", Password = PASSWORD };
                    // The TLS handshake must fail on the client. The server side may fail with any
                    // exception.
                    Catch<AuthenticationException>(() => client.Connect(new XMPPAddress("bob", "localhost", "desk"), "127.0.0.1", port, true, false));
                    Assert.ThrowsAny<Exception>(() => accept.Wait());
                }
                finally
                {
                    server.Stop();
                }
            });
        }

        [Fact]
        public void ServerRequiringTLSRefusesPlainLogin()
        {
            WithTimeout(() =>
            {
                int port;
                XMPPServer server = StartServer(out port);
                server.UseSSL = XMPPServer.SSLUses.Always;
                try
                {
                    Task<XMPPClient> accept = Task.Run(() => server.Accept());
                    XMPPClient client = NewClient(PASSWORD);
                    // A server requiring TLS facing a client that does not start it: both ends
                    // must end with NotAuthorized.
                    var error = Catch<StreamErrorException>(() => client.Connect(new XMPPAddress("bob", "localhost", "desk"), "127.0.0.1", port, false, false));
                    Assert.Equal(MessageStreamError.StreamErrorSummarys.NotAuthorized, error.ErrorSummary);
                    Assert.Equal(MessageStreamError.StreamErrorSummarys.NotAuthorized, Catch<StreamErrorException>(() => accept.Wait()).ErrorSummary);
                }
                finally
                {
                    server.Stop();
                }
            });
        }

        /// <summary>
        /// A mechanism's processor, created as the SASL states create it.
        /// </summary>
        private static AuthMethodProcessor Processor(string name)
        {
            // The processor type is looked up by name in the XMPPLib.auth namespace of
            // XMPPServer's assembly and built with its parameterless constructor.
            return (AuthMethodProcessor)Activator.CreateInstance(typeof(XMPPServer).Assembly.GetType("XMPPLib.auth." + name));
        }

        private static XMPPClient ServerSide()
        {
            var peer = new XMPPClient();
            // An XMPPClient standing in as the server end of a login. For any user it returns a
            // plain credential with PASSWORD, taking the realm from the supplied credential.
            peer.ValidateCredentials += (types, supplied) => new XMPPCredentialPlain() { Username = supplied.Username, Realm = supplied.Realm, Password = PASSWORD };
            return peer;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// RFC 5802's client proof and server signature for PASSWORD, worked out here.
        /// </summary>
        private static byte[] ScramProof(byte[] salt, int iterations, string authmessage, out byte[] serversignature)
        {
            // SaltedPassword is PBKDF2 with HMAC-SHA1 over the salt and iterations, 20 bytes.
            // ClientKey is HMAC(SaltedPassword, "Client Key"). ServerSignature is
            // HMAC(HMAC(SaltedPassword, "Server Key"), AuthMessage). The returned proof is
            // ClientKey XOR HMAC(SHA1(ClientKey), AuthMessage), byte by byte.
            byte[] salted = new Rfc2898DeriveBytes(PASSWORD, salt, iterations).GetBytes(20);
            byte[] clientkey = new HMACSHA1(salted).ComputeHash(Encoding.UTF8.GetBytes("Client Key"));
            byte[] message = Encoding.UTF8.GetBytes(authmessage);
            serversignature = new HMACSHA1(new HMACSHA1(salted).ComputeHash(Encoding.UTF8.GetBytes("Server Key"))).ComputeHash(message);
            byte[] signature = new HMACSHA1(SHA1.Create().ComputeHash(clientkey)).ComputeHash(message);
            return clientkey.Select((b, i) => (byte)(b ^ signature[i])).ToArray();
        }

        [Fact]
        public void ScramFollowsRFC5802OnBothSides()
        {
            // The client against a server worked out here: channel binding, proof, and the
            // server's signature checked.
            byte[] salt = Encoding.ASCII.GetBytes("0123456789abcdef");
            AuthMethodProcessor scram = Processor("AuthSCRAM");
            XMPPClient client = NewClient(PASSWORD);
            // The first call, with no challenge, must give the client-first message: a header
            // asking for no channel binding, the username, and a client nonce.
            string first = scram.Challenge(null, client, "localhost", false);
            Assert.StartsWith("n,,n=bob@localhost,r=", first);
            // The server-first message extends the client nonce with srv and adds the base64 salt
            // and 4096 iterations.
            string serverfirst = "r=" + first.Substring(first.IndexOf(",r=") + 3) + "srv,s=" + Convert.ToBase64String(salt) + ",i=4096";
            // The client-final message without its proof: the channel-binding field and the
            // combined nonce, the first field of the server-first message.
            string bare = "c=biws," + serverfirst.Split(',')[0];
            byte[] serversignature;
            // AuthMessage is client-first-bare, server-first and client-final-without-proof joined
            // by commas; Substring(3) drops the three-character header from the first message.
            byte[] proof = ScramProof(salt, 4096, first.Substring(3) + "," + serverfirst + "," + bare, out serversignature);
            Assert.Equal(bare + ",p=" + Convert.ToBase64String(proof), scram.Challenge(serverfirst, client, "localhost", false));
            // The final server message must carry exactly the computed signature. A different
            // signature, or an e= error, must be refused.
            Assert.Throws<UnauthorizedAccessException>(() => scram.Challenge("v=" + Convert.ToBase64String(new byte[20]), client, "localhost", true));
            Assert.Throws<UnauthorizedAccessException>(() => scram.Challenge("e=invalid-proof", client, "localhost", true));
            Assert.Null(scram.Challenge("v=" + Convert.ToBase64String(serversignature), client, "localhost", true));

            // The server against a client worked out here.
            scram = Processor("AuthSCRAM");
            XMPPClient peer = ServerSide();
            bool complete;
            string clientfirst = "n,,n=bob@localhost,r=abc";
            // On the server side, the first call answers the client-first message with a
            // server-first message and is not complete yet.
            serverfirst = scram.ChallengeResponse(clientfirst, peer, null, null, out complete);
            // The server nonce must begin with the client's nonce abc, followed by at least one
            // more character.
            Match m = Regex.Match(serverfirst, "^r=(abc[^,]+),s=([^,]+),i=(\\d+)$");
            Assert.True(m.Success && !complete, serverfirst);
            bare = "c=biws,r=" + m.Groups[1].Value;
            proof = ScramProof(Convert.FromBase64String(m.Groups[2].Value), int.Parse(m.Groups[3].Value), clientfirst.Substring(3) + "," + serverfirst + "," + bare, out serversignature);
            // The server must check the proof and answer with v= and its signature, which
            // completes the login.
            Assert.Equal("v=" + Convert.ToBase64String(serversignature), scram.ChallengeResponse(bare + ",p=" + Convert.ToBase64String(proof), peer, null, null, out complete));
            Assert.True(complete);
        }

        [Fact]
        public void DigestMD5AnswersStandardChallenges()
        {
            // An empty realm list, and qop given as a quoted list of options.
            var server = new XMPPServer() { AuthenticationRealms = new string[0] };
            XMPPClient peer = ServerSide(), client = NewClient(PASSWORD);
            AuthMethodProcessor serverside = Processor("AuthMD5"), clientside = Processor("AuthMD5");
            bool complete;
            // The server's first challenge is base64. It must start with nonce=, which means no
            // realm is listed before the nonce.
            string challenge = Encoding.UTF8.GetString(Convert.FromBase64String(serverside.ChallengeResponse(null, peer, server, null, out complete)));
            Assert.StartsWith("nonce=", challenge);
            // qop is rewritten into a quoted list of two options, and the client must choose plain
            // auth.
            string response = Encoding.UTF8.GetString(Convert.FromBase64String(clientside.Challenge(Base64(challenge.Replace("qop=auth", "qop=\"auth,auth-int\"")), client, "localhost", false)));
            Assert.Contains(",qop=auth,", response);
            string success = serverside.ChallengeResponse(Base64(response), peer, server, null, out complete);
            Assert.True(complete);

            // rspauth as RFC 2831 gives it: the response digest with A2 = ":" digest-uri.
            var fields = Regex.Matches(response, "([a-z-]+)=(?:\"([^\"]*)\"|([^,]*))").Cast<Match>().ToDictionary(f => f.Groups[1].Value, f => f.Groups[2].Value + f.Groups[3].Value);
            using (MD5 md5 = MD5.Create())
            {
                Func<string, string> hex = text => AuthMethodAttribute.HexString(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
                // A1 is MD5(user::password) with ":nonce:cnonce" appended. The realm is empty,
                // hence the double colon after bob@localhost. It is hashed again and written in
                // hex.
                string a1 = AuthMethodAttribute.HexString(md5.ComputeHash(md5.ComputeHash(Encoding.UTF8.GetBytes("bob@localhost::" + PASSWORD)).Concat(Encoding.UTF8.GetBytes(":" + fields["nonce"] + ":" + fields["cnonce"])).ToArray()));
                // rspauth is MD5 hex of HEX(H(A1)), nonce, nc, cnonce, auth and HEX(H(A2)), joined
                // by colons, where A2 is a colon followed by the digest-uri.
                string rspauth = hex(a1 + ":" + fields["nonce"] + ":" + fields["nc"] + ":" + fields["cnonce"] + ":auth:" + hex(":" + fields["digest-uri"]));
                Assert.Equal("rspauth=" + rspauth, Encoding.UTF8.GetString(Convert.FromBase64String(success)));
            }
            // The client must accept the server's rspauth, and a null answer ends the exchange.
            Assert.Null(clientside.Challenge(success, client, "localhost", true));
        }

        [Fact]
        public void ConcurrentDigestMD5LoginsAllPass()
        {
            // Four hundred logins run on up to four threads. Each uses its own processors and
            // peers but the same server object, and every refusal is counted atomically; none may
            // occur.
            int refused = 0;
            var server = new XMPPServer();
            Parallel.For(0, 400, new ParallelOptions() { MaxDegreeOfParallelism = 4 }, n =>
            {
                AuthMethodProcessor serverside = Processor("AuthMD5"), clientside = Processor("AuthMD5");
                XMPPClient peer = ServerSide(), client = NewClient(PASSWORD);
                bool complete;
                try
                {
                    // The server's challenge is passed to the client unchanged and the client's
                    // answer straight back to the server, with no decoding between them.
                    string challenge = serverside.ChallengeResponse(null, peer, server, null, out complete);
                    serverside.ChallengeResponse(clientside.Challenge(challenge, client, "localhost", false), peer, server, null, out complete);
                }
                catch (UnauthorizedAccessException) { System.Threading.Interlocked.Increment(ref refused); }
            });
            Assert.Equal(0, refused);
        }

        /// <summary>
        /// An opening stream tag left open, so each case can add its own to and version attributes.
        /// </summary>
        private const string HEADER = "<?xml version='1.0'?><stream:stream xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' ";

        [Theory]
        [InlineData(HEADER + "to='elsewhere' version='1.0'>", "host-unknown", MessageStreamError.StreamErrorSummarys.HostUnknown)]
        [InlineData(HEADER + "to='localhost' version='2.0'>", "unsupported-version", MessageStreamError.StreamErrorSummarys.UnsupportedVersion)]
        [InlineData(HEADER + "to='localhost' version='1.0'><iq type='get' type='set'/>", "invalid-xml", MessageStreamError.StreamErrorSummarys.InvalidXml)]
        public void BadStreamGetsStreamError(string sent, string condition, MessageStreamError.StreamErrorSummarys summary)
        {
            WithTimeout(() =>
            {
                int port;
                XMPPServer server = StartServer(out port);
                try
                {
                    Task<XMPPClient> accept = Task.Run(() => server.Accept());
                    // A raw TCP client writes the bytes itself, so the server receives exactly the
                    // given XML.
                    using (var tcp = new TcpClient("127.0.0.1", port))
                    {
                        NetworkStream net = tcp.GetStream();
                        byte[] data = Encoding.UTF8.GetBytes(sent);
                        net.Write(data, 0, data.Length);

                        string received = "";
                        byte[] buffer = new byte[4096];
                        int read;
                        // Reading stops at the closing stream tag, or when the server closes the
                        // connection.
                        while (!received.Contains("</stream:stream>") && (read = net.Read(buffer, 0, buffer.Length)) > 0)
                            received += Encoding.UTF8.GetString(buffer, 0, read);
                        Assert.Contains("<stream:error", received);
                        Assert.Contains("<" + condition + " xmlns=\"urn:ietf:params:xml:ns:xmpp-streams\"", received);
                    }
                    // After answering, the server's Accept must fail with the same condition as a
                    // StreamErrorException.
                    Assert.Equal(summary, Catch<StreamErrorException>(() => accept.Wait()).ErrorSummary);
                }
                finally
                {
                    server.Stop();
                }
            });
        }

        [Theory]
        [InlineData(XMPPServer.SSLUses.Never)]
        [InlineData(XMPPServer.SSLUses.Always)]
        [InlineData(XMPPServer.SSLUses.Optional)]
        public void AcceptServerlessNegotiatesTLSOnly(XMPPServer.SSLUses usessl)
        {
            WithTimeout(() =>
            {
                int port;
                XMPPServer server = StartServer(out port);
                server.UseSSL = usessl;
                try
                {
                    Task<XMPPClient> accept = Task.Run(() => server.AcceptServerless());
                    var peer = NewClient(PASSWORD);
                    // The peer is built by hand: its own socket, a stream over it, and a stream
                    // header from bob@remote to localhost, with no login.
                    peer.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    peer.socket.Connect(IPAddress.Loopback, port);
                    peer.OpenStream(new NetworkStream(peer.socket));
                    XMPPAddress to, from;
                    string id, lang, version;
                    peer.stream.InitializeOutStream("localhost", "bob@remote", null, null);
                    // With Optional, AcceptServerless must fail with InvalidOperationException
                    // before sending anything, so the test ends here.
                    if (usessl == XMPPServer.SSLUses.Optional)
                    {
                        // Refused before any negotiation: nothing is sent back.
                        Catch<InvalidOperationException>(() => accept.Wait());
                        peer.Dispose();
                        return;
                    }
                    peer.stream.InitializeInStream(out to, out from, out id, out lang, out version);
                    var features = Assert.IsType<MessageStreamFeatures>(peer.stream.Read());
                    // A serverless accept must offer no SASL mechanisms.
                    Assert.Null(features.SASLMechanisms);
                    if (usessl == XMPPServer.SSLUses.Always)
                    {
                        // When TLS is required, the peer sends a TLS start, waits for proceed, and
                        // authenticates over the base stream using its own validation callback. It
                        // then resets and reopens the stream, and the new features must no longer
                        // offer TLS.
                        Assert.True(features.SSL.ForceSSL);
                        peer.stream.Write(new MessageTLSStart());
                        Assert.IsType<MessageTLSProceed>(peer.stream.Read());
                        var ssl = new SslStream(peer.stream.BaseStream, false, peer.GetValidationCallback());
                        ssl.AuthenticateAsClient("localhost");
                        peer.stream.ResetStream(ssl);
                        peer.stream.InitializeOutStream("localhost", "bob@remote", null, null);
                        peer.stream.InitializeInStream(out to, out from, out id, out lang, out version);
                        features = Assert.IsType<MessageStreamFeatures>(peer.stream.Read());
                        Assert.Null(features.SSL);
                    }
                    else
                        Assert.Null(features.SSL);
                    XMPPClient accepted = accept.Result;
                    // The accepted side takes its remote address from the peer's header. Its base
                    // stream is SslStream only when TLS was negotiated.
                    Assert.Equal("bob@remote", (string)accepted.RemoteAddress);
                    Assert.Equal(usessl == XMPPServer.SSLUses.Always ? "SslStream" : "NetworkStream", accepted.stream.BaseStream.GetType().Name);
                    peer.Dispose();
                    accepted.Dispose();
                }
                finally
                {
                    server.Stop();
                }
            });
        }

        [Theory]
        [InlineData(typeof(XMPPCredentialPlain), new[] { AuthMethods.PLAIN, AuthMethods.DIGEST_MD5, AuthMethods.SCRAM_SHA_1 })]
        [InlineData(typeof(XMPPCredentialHashMD5), new[] { AuthMethods.DIGEST_MD5 })]
        [InlineData(typeof(XMPPCredentialServerKeysSCRAM), new[] { AuthMethods.SCRAM_SHA_1 })]
        [InlineData(typeof(XMPPCredentialWindows), new[] { AuthMethods.GSSAPI })]
        public void AuthMethodsFromTypesMapsCredentialTypes(Type credentialtype, AuthMethods[] expected)
        {
            // Compared without regard to order: a plain credential serves all three password
            // mechanisms, and each other credential type serves exactly one mechanism.
            Assert.Equal(expected.OrderBy(m => m), XMPPServer.AuthMethodsFromTypes(new[] { credentialtype }).OrderBy(m => m));
        }
    }
}
