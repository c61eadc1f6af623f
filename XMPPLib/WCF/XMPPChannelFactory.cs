/*
 * Wraps the channel factory built from the binding context's inner layers, so each channel it
 * creates is an XMPPChannel around an inner channel. Channel creation first rejects addresses
 * whose scheme differs from the binding element's. Open, close and abort are passed on to the
 * inner factory, and a fault there faults this factory too.
 */
using System;
using System.ServiceModel.Channels;
using XMPPLib.common;

namespace XMPPLib.WCF
{
    public class XMPPChannelFactory<TChannel> : ChannelFactoryBase<TChannel>
        where TChannel : class, IChannel
    {
        private XMPPBindingElement _element;
        private BindingContext _context;
        private IChannelFactory<TChannel> innerChannelFactory;
        private EventHandler onInnerFactoryFaulted;

        /// <summary>
        /// Leaves every field unset, so creating channels, opening and the property fallback all
        /// need the two-argument constructor.
        /// </summary>
        public XMPPChannelFactory()
            : base()
        {

        }
        public XMPPChannelFactory(XMPPBindingElement element, BindingContext context)
            : base(context.Binding)
        {
            // The inner factory is built first, and a null result stops construction with
            // ArgumentNullException.
            innerChannelFactory = context.BuildInnerChannelFactory<TChannel>();
            if (innerChannelFactory == null)
            {
                throw new ArgumentNullException("innerChannelFactory");
            }
            onInnerFactoryFaulted = new EventHandler(OnInnerFactoryFaulted);
            innerChannelFactory.Faulted += onInnerFactoryFaulted;

            _element = element;
            _context = context;
        }

        /// <summary>
        /// Properties known to this layer win, and the inner factory is asked only when the base
        /// returns null.
        /// </summary>
        public override T GetProperty<T>()
        {
            T property = base.GetProperty<T>();
            if (property != null)
            {
                return property;
            }
            return innerChannelFactory.GetProperty<T>();
        }

        protected override TChannel OnCreateChannel(System.ServiceModel.EndpointAddress remoteAddress, Uri via)
        {
            // The scheme check ignores letter case.
            if (!String.Equals(remoteAddress.Uri.Scheme, _element.Scheme, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException(string.Format("The scheme {0} specified in address is not supported.", remoteAddress.Uri.Scheme), "remoteAddress");
            }
            TChannel channel = innerChannelFactory.CreateChannel(remoteAddress, via);
            // The cast goes through object because the compiler cannot relate
            // XMPPChannel<TChannel> to TChannel. It succeeds at run time only if that class
            // implements the requested channel type.
            return (TChannel)(object)new XMPPChannel<TChannel>(this, channel);
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return innerChannelFactory.BeginOpen(timeout, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            innerChannelFactory.EndOpen(result);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
            innerChannelFactory.Open(timeout);
        }

        protected override void OnClose(TimeSpan timeout)
        {
            TimeoutHelper timeoutHelper = new TimeoutHelper(timeout);
            // Both closes take their timeout from one helper built from the caller's timeout, and
            // the base close runs before the inner one.
            base.OnClose(timeoutHelper.RemainingTime());
            innerChannelFactory.Close(timeoutHelper.RemainingTime());
        }

        protected override void OnAbort()
        {
            base.OnAbort();
            innerChannelFactory.Abort();
        }

        protected override void OnClosed()
        {
            base.OnClosed();
        }

        private void OnInnerFactoryFaulted(object sender, EventArgs e)
        {
            Fault();
        }
    }
}
