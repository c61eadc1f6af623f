/*
 * Handles the client side of session establishment. Start must be called explicitly, after binding
 * has set LocalAddress, because the request is addressed to its server part. Start records the
 * request id. ExecuteState accepts only a result or error with that id, marks the session bound on
 * result and throws on error.
 */
using XMPPLib.common;
using XMPPLib.messages;
using System;

namespace XMPPLib.states
{
    class StateSessionClient : StateIdle
    {
        public enum SessionState
        {
            None,
            Requested,
            Bound
        }

        public SessionState sessionstate = SessionState.None;

        string iqid;

        public void Start(XMPPClient client)
        {
            var msg = new MessageIQ();
            msg.Session = new object();
            msg.To = client.LocalAddress.Server;
            iqid = msg.Id = Message.GenerateID();

            client.stream.Write(msg);

            sessionstate = SessionState.Requested;
        }

        public override bool ExecuteState(Message message, XMPPClient client)
        {
            // Before Start, iqid is null, so a result IQ without an id would reach the
            // not-requested check here.
            if (message is MessageIQ && (message as MessageIQ).Id == iqid)
            {
                if ((message as MessageIQ).Type == MessageIQ.IQTypes.Result)
                {
                    // The id is cleared first, so a duplicate reply can never match again.
                    iqid = null;

                    if (sessionstate == SessionState.Bound)
                    {
                        throw new InvalidOperationException("Attempt to re-establish session.");
                    }
                    else if (sessionstate == SessionState.None)
                    {
                        throw new InvalidOperationException("Session was not requested.");
                    }
                    sessionstate = SessionState.Bound;
                    return true;
                }
                else if ((message as MessageIQ).Type == MessageIQ.IQTypes.Error)
                {
                    throw new Exception("Unable to secure session.");
                }
            }

            return false;
        }
    }
}
