/*
 * Checks XMPPBindingElement stacked on Mono's HTTP and TCP transports in a CustomBinding. Build,
 * reached through reflection for each channel shape, checks that the factory or listener the
 * binding builds is the XMPP wrapper. Two tests pass a message end to end on a port found by
 * FreePort: one answers a plain HTTP client, the other serves a net.xmpp address over TCP. The
 * last two tests check what the factory refuses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using XMPPLib.WCF;
using Xunit;

namespace XMPPLib.Tests
{
    /// <summary>
    /// XMPPBindingElement in a CustomBinding over Mono's HTTP and TCP transports.
    /// </summary>
    public class WCFTests
    {
        /// <summary>
        /// Used for every open, accept, receive and close, so no step can hang the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private static CustomBinding Binding(BindingElement transport, XMPPBindingElement element = null)
        {
            // Elements are listed from the top of the stack down, so the transport comes last and
            // the XMPP element sits above the encoder.
            return new CustomBinding(element ?? new XMPPBindingElement(), new TextMessageEncodingBindingElement(), transport);
        }

        /// <summary>
        /// A free port on 127.0.0.1: Mono's transports bind the port of the URI and do not tell an ephemeral one.
        /// </summary>
        private static int FreePort()
        {
            // Port 0 makes the system pick a free port. Reading it and stopping the listener frees
            // it for the transport under test.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Mono's HTTP transport builds factories and listeners of any shape, so it carries every shape the element accepts.
        /// </summary>
        [Theory]
        [InlineData(typeof(IDuplexChannel))]
        [InlineData(typeof(IDuplexSessionChannel))]
        [InlineData(typeof(IOutputChannel))]
        [InlineData(typeof(IOutputSessionChannel))]
        [InlineData(typeof(IRequestChannel))]
        [InlineData(typeof(IRequestSessionChannel))]
        [InlineData(typeof(IInputChannel))]
        [InlineData(typeof(IInputSessionChannel))]
        [InlineData(typeof(IReplyChannel))]
        [InlineData(typeof(IReplySessionChannel))]
        public void EveryAcceptedShapeBuilds(Type shape)
        {
            try
            {
                // The shape arrives as a Type, so the generic Build is closed over it at run time.
                typeof(WCFTests).GetMethod(nameof(Build), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(shape).Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                // The inner exception is rethrown with its own stack, so xUnit reports the real
                // assertion instead of the reflection wrapper.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static void Build<TChannel>() where TChannel : class, IChannel
        {
            CustomBinding binding = Binding(new HttpTransportBindingElement());
            ChannelManagerBase manager = null;
            // A shape may allow a factory, a listener or both; if both, the listener is the one
            // checked below. At least one must build.
            if (binding.CanBuildChannelFactory<TChannel>())
            {
                manager = Assert.IsType<XMPPChannelFactory<TChannel>>(binding.BuildChannelFactory<TChannel>());
            }
            if (binding.CanBuildChannelListener<TChannel>())
            {
                manager = Assert.IsType<XMPPChannelListener<TChannel>>(binding.BuildChannelListener<TChannel>(new Uri("http://127.0.0.1/x")));
            }
            Assert.NotNull(manager);
            // The factory and the listener hand out the wrapper cast to the shape.
            Assert.IsAssignableFrom<TChannel>(new XMPPChannel<TChannel>(manager, null));
        }

        [Fact]
        public async Task ReplyListenerAnswersClientOfInnerTransport()
        {
            string address = "http://127.0.0.1:" + FreePort() + "/wcf";
            // The listener stacks the XMPP element on HTTP, but the client at 423 uses plain text
            // over HTTP with no XMPP element, so the listener must answer a plain request.
            IChannelListener<IReplyChannel> listener = Binding(new HttpTransportBindingElement()).BuildChannelListener<IReplyChannel>(new Uri(address));
            listener.Open(Timeout);
            // AcceptChannel blocks until the client connects, so the server side runs on another
            // thread.
            Task server = Task.Run(() =>
            {
                IReplyChannel channel = listener.AcceptChannel(Timeout);
                Assert.IsType<XMPPChannel<IReplyChannel>>(channel);
                channel.Open(Timeout);
                RequestContext request = channel.ReceiveRequest(Timeout);
                request.Reply(Message.CreateMessage(request.RequestMessage.Version, "urn:reply", "re: " + request.RequestMessage.GetBody<string>()), Timeout);
                request.Close(Timeout);
                channel.Close(Timeout);
            });

            IChannelFactory<IRequestChannel> factory = new CustomBinding(new TextMessageEncodingBindingElement(), new HttpTransportBindingElement()).BuildChannelFactory<IRequestChannel>();
            factory.Open(Timeout);
            IRequestChannel client = factory.CreateChannel(new EndpointAddress(address));
            client.Open(Timeout);
            // Soap12WSAddressing10 is the message version the text encoder uses by default, so
            // both ends agree.
            Message reply = client.Request(Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:request", "hello"), Timeout);
            Assert.Equal("re: hello", reply.GetBody<string>());
            factory.Close(Timeout);
            // Awaiting the server task surfaces its assertions, such as the channel type check.
            await server;
            listener.Close(Timeout);
        }

        /// <summary>
        /// Mono's TCP factory refuses a net.xmpp address as the via, so the transport address goes as the via.
        /// </summary>
        [Fact]
        public async Task FactoryCreatesChannelForNetXmppAddress()
        {
            int port = FreePort();
            CustomBinding binding = Binding(new TcpTransportBindingElement());
            // The listener is given the net.xmpp URI directly, on the free port.
            IChannelListener<IDuplexSessionChannel> listener = binding.BuildChannelListener<IDuplexSessionChannel>(new Uri("net.xmpp://127.0.0.1:" + port + "/wcf"));
            listener.Open(Timeout);
            Task<string> server = Task.Run(() =>
            {
                IDuplexSessionChannel channel = listener.AcceptChannel(Timeout);
                channel.Open(Timeout);
                string body = channel.Receive(Timeout).GetBody<string>();
                channel.Close(Timeout);
                return body;
            });

            IChannelFactory<IDuplexSessionChannel> factory = binding.BuildChannelFactory<IDuplexSessionChannel>();
            factory.Open(Timeout);
            // The net.tcp via carries the same host, port and path as the net.xmpp address.
            IDuplexSessionChannel client = factory.CreateChannel(new EndpointAddress("net.xmpp://127.0.0.1:" + port + "/wcf"), new Uri("net.tcp://127.0.0.1:" + port + "/wcf"));
            Assert.IsType<XMPPChannel<IDuplexSessionChannel>>(client);
            client.Open(Timeout);
            client.Send(Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:send", "hello"), Timeout);
            Assert.Equal("hello", await server);
            factory.Close(Timeout);
            listener.Close(Timeout);
            // Closing the listener closes the inner transport's port.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void FactoryRefusesOtherScheme()
        {
            IChannelFactory<IRequestChannel> factory = Binding(new HttpTransportBindingElement()).BuildChannelFactory<IRequestChannel>();
            factory.Open(Timeout);
            // An http address is refused, and the exception names the remoteAddress parameter.
            ArgumentException refused = Assert.Throws<ArgumentException>(() => factory.CreateChannel(new EndpointAddress("http://127.0.0.1/wcf")));
            Assert.Equal("remoteAddress", refused.ParamName);
            factory.Close(Timeout);
        }

        [Fact]
        public void FactoryRefusesManualAddressing()
        {
            // With ManualAddressing set, building the factory must throw, before any channel
            // exists.
            Assert.Throws<InvalidOperationException>(() => Binding(new HttpTransportBindingElement(), new XMPPBindingElement { ManualAddressing = true }).BuildChannelFactory<IRequestChannel>());
        }
    }
}
