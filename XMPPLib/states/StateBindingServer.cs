/*
 * Answers a client's bind IQ while the stream is still unbound. A missing resource is replaced by
 * a generated id. The resource is then set on RemoteAddress, and a result carrying the full JID
 * goes back. The method ends by throwing ResendFeaturesException rather than returning.
 */
using XMPPLib.messages;

namespace XMPPLib.states
{
    class StateBindingServer : StateIdle
    {
        public enum BindState
        {
            None,
            Bound
        }

        public BindState bindstate = BindState.None;

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            if (message is MessageIQ && (message as MessageIQ).Binding != null && bindstate != BindState.Bound)
            {
                var bind = (message as MessageIQ).Binding;

                if (bind.Resouce == null) bind.Resouce = Message.GenerateID();
                client.RemoteAddress = new common.XMPPAddress(client.RemoteAddress.User, client.RemoteAddress.Server, bind.Resouce);

                var msg = new MessageIQ();
                msg.Id = (message as MessageIQ).Id;
                msg.Type = MessageIQ.IQTypes.Result;
                msg.Binding = new MessageBind { JID = client.RemoteAddress };

                client.stream.Write(msg);
                // The state is set before the throw, so a later bind IQ falls through and returns
                // false.
                bindstate = BindState.Bound;
                throw new ResendFeaturesException();
            }
            return false;
        }
    }
}
