/*
 * Wraps any WCF channel and forwards every call to it unchanged, so one class can act as a duplex,
 * output, request, input or reply session channel. Which shapes actually work depends on the
 * wrapped channel. Each forwarding property casts innerChannel to the shape in use, so using a
 * shape the inner channel lacks throws InvalidCastException at that call, not at construction. The
 * open, close and abort calls that ChannelBase makes are passed straight through, so the inner
 * channel opens and closes along with the wrapper.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace XMPPLib.WCF
{
    /// <summary>
    /// The channel the XMPP factory and listener hand out: wraps the inner channel of the same
    /// shape and passes every call on to it.
    /// </summary>
    public class XMPPChannel<TChannel> : ChannelBase, IDuplexSessionChannel, IOutputSessionChannel, IRequestSessionChannel, IInputSessionChannel, IReplySessionChannel
        where TChannel : class, IChannel
    {
        /// <summary>
        /// Assigned only in the constructor.
        /// </summary>
        private TChannel innerChannel;

        /// <summary>
        /// innerChannel is not checked for null; a null one fails at the first forwarded call with
        /// NullReferenceException.
        /// </summary>
        public XMPPChannel(ChannelManagerBase channelManager, TChannel innerChannel)
            : base(channelManager)
        {
            this.innerChannel = innerChannel;
        }

        /// <summary>
        /// These casts run on every use; they are how a single wrapper serves five channel shapes.
        /// </summary>
        private IOutputChannel OutputChannel => (IOutputChannel)innerChannel;
        private IInputChannel InputChannel => (IInputChannel)innerChannel;
        private IRequestChannel RequestChannel => (IRequestChannel)innerChannel;
        private IReplyChannel ReplyChannel => (IReplyChannel)innerChannel;

        /// <summary>
        /// Properties that ChannelBase knows answer first; only a null result falls through to the
        /// inner channel, so a property the base returns wins over the inner one's.
        /// </summary>
        public override T GetProperty<T>() => base.GetProperty<T>() ?? innerChannel.GetProperty<T>();

        /// <summary>
        /// Abort, Open and Close go straight to the inner channel with the caller's timeout.
        /// </summary>
        protected override void OnAbort() => innerChannel.Abort();
        protected override void OnOpen(TimeSpan timeout) => innerChannel.Open(timeout);
        /// <summary>
        /// The inner IAsyncResult is handed back, so EndOpen must receive the exact result that
        /// this BeginOpen returned.
        /// </summary>
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => innerChannel.BeginOpen(timeout, callback, state);
        protected override void OnEndOpen(IAsyncResult result) => innerChannel.EndOpen(result);
        protected override void OnClose(TimeSpan timeout) => innerChannel.Close(timeout);
        /// <summary>
        /// Same pairing rule as for open: EndClose must receive the result that BeginClose
        /// returned.
        /// </summary>
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => innerChannel.BeginClose(timeout, callback, state);
        protected override void OnEndClose(IAsyncResult result) => innerChannel.EndClose(result);

        /// <summary>
        /// Session is declared by several ISessionChannel interfaces, so each is implemented
        /// explicitly. The request channel shares IOutputSession with the output channel, and the
        /// reply channel shares IInputSession with the input channel, so three members cover all
        /// five shapes.
        /// </summary>
        IDuplexSession ISessionChannel<IDuplexSession>.Session => ((ISessionChannel<IDuplexSession>)innerChannel).Session;
        IOutputSession ISessionChannel<IOutputSession>.Session => ((ISessionChannel<IOutputSession>)innerChannel).Session;
        IInputSession ISessionChannel<IInputSession>.Session => ((ISessionChannel<IInputSession>)innerChannel).Session;

        /// <summary>
        /// RemoteAddress and Via exist on both IOutputChannel and IRequestChannel, so each
        /// interface gets its own explicit member that forwards through the matching cast.
        /// </summary>
        EndpointAddress IOutputChannel.RemoteAddress => OutputChannel.RemoteAddress;
        Uri IOutputChannel.Via => OutputChannel.Via;
        /// <summary>
        /// Without a timeout, the inner channel's own default timeout applies, not one chosen here.
        /// </summary>
        public void Send(Message message) => OutputChannel.Send(message);
        public void Send(Message message, TimeSpan timeout) => OutputChannel.Send(message, timeout);
        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) => OutputChannel.BeginSend(message, callback, state);
        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) => OutputChannel.BeginSend(message, timeout, callback, state);
        public void EndSend(IAsyncResult result) => OutputChannel.EndSend(result);

        EndpointAddress IRequestChannel.RemoteAddress => RequestChannel.RemoteAddress;
        Uri IRequestChannel.Via => RequestChannel.Via;
        /// <summary>
        /// Blocks until the inner channel returns the reply message.
        /// </summary>
        public Message Request(Message message) => RequestChannel.Request(message);
        public Message Request(Message message, TimeSpan timeout) => RequestChannel.Request(message, timeout);
        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state) => RequestChannel.BeginRequest(message, callback, state);
        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state) => RequestChannel.BeginRequest(message, timeout, callback, state);
        public Message EndRequest(IAsyncResult result) => RequestChannel.EndRequest(result);

        /// <summary>
        /// LocalAddress is declared by both IInputChannel and IReplyChannel, hence the explicit
        /// implementations.
        /// </summary>
        EndpointAddress IInputChannel.LocalAddress => InputChannel.LocalAddress;
        public Message Receive() => InputChannel.Receive();
        public Message Receive(TimeSpan timeout) => InputChannel.Receive(timeout);
        public IAsyncResult BeginReceive(AsyncCallback callback, object state) => InputChannel.BeginReceive(callback, state);
        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) => InputChannel.BeginReceive(timeout, callback, state);
        public Message EndReceive(IAsyncResult result) => InputChannel.EndReceive(result);
        /// <summary>
        /// Returns false when the timeout passes with no message, with message left as the inner
        /// channel set it.
        /// </summary>
        public bool TryReceive(TimeSpan timeout, out Message message) => InputChannel.TryReceive(timeout, out message);
        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state) => InputChannel.BeginTryReceive(timeout, callback, state);
        public bool EndTryReceive(IAsyncResult result, out Message message) => InputChannel.EndTryReceive(result, out message);
        /// <summary>
        /// Waits without taking the message out; a later Receive still gets it.
        /// </summary>
        public bool WaitForMessage(TimeSpan timeout) => InputChannel.WaitForMessage(timeout);
        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) => InputChannel.BeginWaitForMessage(timeout, callback, state);
        public bool EndWaitForMessage(IAsyncResult result) => InputChannel.EndWaitForMessage(result);

        EndpointAddress IReplyChannel.LocalAddress => ReplyChannel.LocalAddress;
        /// <summary>
        /// The RequestContext carries the incoming request and is the means of sending the reply
        /// back.
        /// </summary>
        public RequestContext ReceiveRequest() => ReplyChannel.ReceiveRequest();
        public RequestContext ReceiveRequest(TimeSpan timeout) => ReplyChannel.ReceiveRequest(timeout);
        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state) => ReplyChannel.BeginReceiveRequest(callback, state);
        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state) => ReplyChannel.BeginReceiveRequest(timeout, callback, state);
        public RequestContext EndReceiveRequest(IAsyncResult result) => ReplyChannel.EndReceiveRequest(result);
        /// <summary>
        /// Same timeout rule as TryReceive, applied to request contexts.
        /// </summary>
        public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context) => ReplyChannel.TryReceiveRequest(timeout, out context);
        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state) => ReplyChannel.BeginTryReceiveRequest(timeout, callback, state);
        public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context) => ReplyChannel.EndTryReceiveRequest(result, out context);
        public bool WaitForRequest(TimeSpan timeout) => ReplyChannel.WaitForRequest(timeout);
        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state) => ReplyChannel.BeginWaitForRequest(timeout, callback, state);
        public bool EndWaitForRequest(IAsyncResult result) => ReplyChannel.EndWaitForRequest(result);
    }
}
