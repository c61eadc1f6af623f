/*
 * Answers the first session IQ with an empty result that echoes the request id, and marks the
 * session bound. Later session requests return false and are left to other states.
 */
using XMPPLib.messages;
using XMPPLib.common;

namespace XMPPLib.states
{
    class StateSessionServer : StateIdle
    {
        public enum SessionState
        {
            None,
            Bound
        }

        public SessionState sessionstate = SessionState.None;

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            if (message is MessageIQ && (message as MessageIQ).Session != null && sessionstate != SessionState.Bound)
            {
                var msg = new MessageIQ();
                // The reply echoes the request id, which is how the client matches it to its
                // request.
                msg.Id = (message as MessageIQ).Id;
                msg.Type = MessageIQ.IQTypes.Result;

                client.stream.Write(msg);
                sessionstate = SessionState.Bound;
                return true;
            }
            return false;
        }
    }
}
