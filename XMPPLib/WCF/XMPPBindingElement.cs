/*
 * Defines the WCF transport element for "net.xmpp" connections and builds an XMPP channel factory
 * or listener for each channel type it accepts. The two CanBuild methods hold the lists of
 * accepted types. Each Build method first rejects a null context, then checks its list, then
 * branches on the requested interface and creates the matching generic factory or listener,
 * passing in this element and the context. The factory later reads Scheme from this element to
 * check remote addresses, so Scheme and the factory's address check must agree.
 */
using System;
using System.ServiceModel.Channels;

namespace XMPPLib.WCF
{
    /// <summary>
    /// Transport binding element for the "net.xmpp" scheme.
    /// </summary>
    public class XMPPBindingElement : TransportBindingElement
    {
        /// <summary>
        /// ManualAddressing starts false here, so BuildChannelFactory passes its addressing check
        /// unless a caller turns it on.
        /// </summary>
        public XMPPBindingElement()
            : base() { }
        /// <summary>
        /// The base copy constructor carries over the TransportBindingElement settings, including
        /// ManualAddressing, so a clone builds channels exactly as the original would.
        /// </summary>
        public XMPPBindingElement(XMPPBindingElement elementToBeCloned)
            : base(elementToBeCloned) { }

        public override string Scheme
        {
            get { return "net.xmpp"; }
        }

        /// <summary>
        /// The framework clones binding elements while building a binding. Returning this type
        /// through the copy constructor keeps the scheme and base settings.
        /// </summary>
        public override BindingElement Clone()
        {
            return new XMPPBindingElement(this);
        }

        /// <summary>
        /// Adds only the null check; every other property lookup is answered by the base class.
        /// </summary>
        public override T GetProperty<T>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            return base.GetProperty<T>(context);
        }

        /// <summary>
        /// The factory side accepts the sending shapes: duplex, output and request, each with and
        /// without a session.
        /// </summary>
        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            // Each test is exact type equality and the context is never read, so any interface
            // outside these six returns false.
            return typeof(TChannel) == typeof(IDuplexChannel)
            || typeof(TChannel) == typeof(IDuplexSessionChannel)
            || typeof(TChannel) == typeof(IOutputChannel)
            || typeof(TChannel) == typeof(IOutputSessionChannel)
            || typeof(TChannel) == typeof(IRequestChannel)
            || typeof(TChannel) == typeof(IRequestSessionChannel);
        }

        /// <summary>
        /// The listener side accepts the receiving shapes: duplex, input and reply, each with and
        /// without a session.
        /// </summary>
        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            // Mirrors the factory list, with input and reply in place of output and request;
            // duplex is accepted on both sides.
            return typeof(TChannel) == typeof(IDuplexChannel)
            || typeof(TChannel) == typeof(IDuplexSessionChannel)
            || typeof(TChannel) == typeof(IInputChannel)
            || typeof(TChannel) == typeof(IInputSessionChannel)
            || typeof(TChannel) == typeof(IReplyChannel)
            || typeof(TChannel) == typeof(IReplySessionChannel);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // The type check runs before the addressing check, so an unsupported type is reported
            // as that even when ManualAddressing is set.
            if (!CanBuildChannelFactory<TChannel>(context))
            {
                // Uses the short type name, so IReplyChannel gives "ChannelTypeNotSupported -
                // IReplyChannel".
                throw new InvalidOperationException(string.Format("ChannelTypeNotSupported - {0}", typeof(TChannel).Name));
            }
            // Only automatic addressing is accepted; ManualAddressing makes building throw.
            if (ManualAddressing)
            {
                throw new InvalidOperationException("ManualAddressingNotSupported");
            }

            // The cast through object is needed because the compiler cannot relate a concrete
            // generic type to TChannel.
            if (typeof(TChannel) == typeof(IDuplexChannel))
            {
                // The factory constructor builds the inner factory from the context and throws
                // when nothing lies below this element, so building can also fail here.
                return (IChannelFactory<TChannel>)(object)new XMPPChannelFactory<IDuplexChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IDuplexSessionChannel))
            {
                return (IChannelFactory<TChannel>)(object)new XMPPChannelFactory<IDuplexSessionChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IOutputChannel))
            {
                return (IChannelFactory<TChannel>)(object)new XMPPChannelFactory<IOutputChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IOutputSessionChannel))
            {
                return (IChannelFactory<TChannel>)(object)new XMPPChannelFactory<IOutputSessionChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IRequestChannel))
            {
                return (IChannelFactory<TChannel>)(object)new XMPPChannelFactory<IRequestChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IRequestSessionChannel))
            {
                return (IChannelFactory<TChannel>)(object)new XMPPChannelFactory<IRequestSessionChannel>(this, context);
            }
            else
            {
                // This line can only be reached if a type is added to CanBuildChannelFactory
                // without a matching branch here. It reports the full type name, unlike the
                // earlier message.
                throw new ArgumentException(string.Format("The specified channel type {0} is not supported by this channel manager.", typeof(TChannel)));
            }
        }

        /// <summary>
        /// Unlike BuildChannelFactory, this method has no ManualAddressing check, so listeners are
        /// built whatever that setting is.
        /// </summary>
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // An output or request type fails here even though the factory side accepts it.
            if (!CanBuildChannelListener<TChannel>(context))
            {
                throw new InvalidOperationException(string.Format("ChannelTypeNotSupported - {0}", typeof(TChannel).Name));
            }

            // Each accepted shape gets a listener over that same channel type.
            if (typeof(TChannel) == typeof(IDuplexChannel))
            {
                return (IChannelListener<TChannel>)(object)new XMPPChannelListener<IDuplexChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IDuplexSessionChannel))
            {
                return (IChannelListener<TChannel>)(object)new XMPPChannelListener<IDuplexSessionChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IInputChannel))
            {
                return (IChannelListener<TChannel>)(object)new XMPPChannelListener<IInputChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IInputSessionChannel))
            {
                return (IChannelListener<TChannel>)(object)new XMPPChannelListener<IInputSessionChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IReplyChannel))
            {
                return (IChannelListener<TChannel>)(object)new XMPPChannelListener<IReplyChannel>(this, context);
            }
            else if (typeof(TChannel) == typeof(IReplySessionChannel))
            {
                return (IChannelListener<TChannel>)(object)new XMPPChannelListener<IReplySessionChannel>(this, context);
            }
            else
            {
                // Like the factory's final branch, this line can only be reached if
                // CanBuildChannelListener accepts a type that has no branch above.
                throw new ArgumentException(string.Format("The specified channel type {0} is not supported by this channel manager.", typeof(TChannel)));
            }
        }

    }
}
