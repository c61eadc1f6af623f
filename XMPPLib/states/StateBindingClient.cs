/*
 * Handles the client side of XMPP resource binding. When the stream features advertise binding, it
 * sends a bind IQ carrying Resource and records that IQ's id. A result reply with the same id sets
 * the client's LocalAddress from the JID in the reply. An error reply with that id throws. Any
 * other message returns false.
 */
using XMPPLib.common;
using XMPPLib.messages;
using System;

namespace XMPPLib.states
{
    class StateBindingClient : StateIdle
    {
        public string Resource;

        public enum BindState
        {
            None,
            Requested,
            Bound
        }

        public BindState bindstate = BindState.None;

        string iqid;

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            // Features that arrive again after binding is done are ignored here, so only one bind
            // request goes out.
            if (message is MessageStreamFeatures && bindstate != BindState.Bound && (message as MessageStreamFeatures).Binding != null)
            {
                var msg = new MessageIQ();
                msg.Binding = new MessageBind();
                msg.Binding.Resouce = Resource;
                // The id is kept so that only the reply to this request is accepted below.
                iqid = msg.Id = Message.GenerateID();

                client.stream.Write(msg);

                bindstate = BindState.Requested;
                return true;
            }
            if (message is MessageIQ && (message as MessageIQ).Id == iqid)
            {
                if ((message as MessageIQ).Type == MessageIQ.IQTypes.Result)
                {
                    // The id is cleared before the state checks, so even a rejected reply cannot
                    // match a second time.
                    iqid = null;

                    if (bindstate == BindState.Bound)
                    {
                        throw new InvalidOperationException("Attempt to re-establish binding.");
                    }
                    else if (bindstate == BindState.None)
                    {
                        throw new InvalidOperationException("Binding was not requested.");
                    }
                    // The server may change the requested resource, so the address is taken from
                    // the reply, not from Resource.
                    client.LocalAddress = new XMPPAddress((message as MessageIQ).Binding.JID);
                    bindstate = BindState.Bound;
                    return true;
                }
                else if ((message as MessageIQ).Type == MessageIQ.IQTypes.Error)
                {
                    throw new Exception("Unable to secure binding.");
                }
            }
            return false;
        }
    }
}
