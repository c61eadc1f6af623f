/*
 * Adapts the next listener in a WCF binding stack for the XMPP binding. Open, close, abort, wait
 * and accept calls are passed straight to the inner listener. Each channel it accepts is wrapped
 * in an XMPPChannel<TChannel> that keeps a reference back to this listener. A fault in the inner
 * listener faults this listener as well. The local address and the address filter both come from
 * the listen URI in the binding context.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace XMPPLib.WCF
{
    public class XMPPChannelListener<TChannel> : ChannelListenerBase<TChannel> where TChannel : class, IChannel
    {
        private XMPPBindingElement _element;
        private BindingContext _context;
        private EndpointAddress _localAddress;
        IChannelListener<TChannel> innerChannelListener;
        EventHandler onInnerListenerFaulted;
        private EndpointAddressMessageFilter _filter;

        public override Uri Uri { get { return _localAddress.Uri; } }

        public XMPPChannelListener(XMPPBindingElement element, BindingContext context)
            : base(context.Binding)
        {
            // The inner listener must exist before anything else is set up, because every
            // lifecycle and accept call below goes to it.
            innerChannelListener = context.BuildInnerChannelListener<TChannel>();
            if (innerChannelListener == null)
            {
                throw new ArgumentNullException("innerChannelListener");
            }
            // The handler is kept in a field and hooked to the inner listener's Faulted event, so
            // an inner fault calls Fault() here.
            onInnerListenerFaulted = new EventHandler(OnInnerListenerFaulted);
            innerChannelListener.Faulted += onInnerListenerFaulted;

            _element = element;
            _context = context;

            // The relative listen address is resolved against the base address, and the result
            // serves as both this listener's Uri and the filter's endpoint.
            _localAddress = new EndpointAddress(new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress));
            _filter = new EndpointAddressMessageFilter(_localAddress);
        }

        /// <summary>
        /// Properties this listener's base class knows come first; for any other type the lookup
        /// falls through to the inner listener.
        /// </summary>
        public override T GetProperty<T>()
        {
            var property = base.GetProperty<T>();
            if (property != null) return property;
            return innerChannelListener.GetProperty<T>();
        }
        private void Shutdown()
        {
        }

        protected override void OnAbort()
        {
            Shutdown();
            innerChannelListener.Abort();
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannelListener.BeginAcceptChannel(timeout, callback, state);
        }

        protected override TChannel OnEndAcceptChannel(IAsyncResult result)
        {
            var channel = innerChannelListener.EndAcceptChannel(result);
            // A null inner channel is passed on as null, so callers never receive a wrapper around
            // nothing.
            if (channel == null)
            {
                return default(TChannel);
            }
            // The cast goes through object because C# cannot convert XMPPChannel<TChannel> to the
            // type parameter directly. It succeeds at run time only if the wrapper implements
            // TChannel.
            return (TChannel)(object)new XMPPChannel<TChannel>(this, channel);
        }

        protected override TChannel OnAcceptChannel(TimeSpan timeout)
        {
            var channel = innerChannelListener.AcceptChannel(timeout);
            if (channel == null)
            {
                return default(TChannel);
            }
            // This follows the same wrapping rule as the asynchronous accept, so both accept paths
            // hand out the same kind of channel.
            return (TChannel)(object)new XMPPChannel<TChannel>(this, channel);
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannelListener.BeginClose(timeout, callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            innerChannelListener.EndClose(result);
        }

        protected override void OnClose(TimeSpan timeout)
        {
            // Local shutdown runs before the inner listener is closed, in the same order OnAbort
            // uses.
            Shutdown();
            innerChannelListener.Close(timeout);
        }

        internal void OnCurrentChannelClosed(object sender, EventArgs e)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannelListener.BeginOpen(timeout, callback, state);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
            innerChannelListener.Open(timeout);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            innerChannelListener.EndOpen(result);
        }

        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannelListener.BeginWaitForChannel(timeout, callback, state);
        }

        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            return innerChannelListener.EndWaitForChannel(result);
        }

        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            return innerChannelListener.WaitForChannel(timeout);
        }

        private void OnInnerListenerFaulted(object sender, EventArgs e)
        {
            Fault();
        }
    }
}
