/*
 * A do-nothing base state with an overridable message handler, plus two data-free exception types.
 */
using System;

namespace XMPPLib.states {
    class StateIdle {
        public bool Enabled = true;

        /// <summary>
        /// Ignores both arguments and returns true; being virtual, a derived state can replace it.
        /// </summary>
        public virtual bool ExecuteState(messages.Message message, XMPPClient client) {
            return true;
        }

        public class ResetStreamException : Exception {
            public ResetStreamException() { }
        }

        public class ResendFeaturesException : Exception {
            public ResendFeaturesException() { }
        }
    }
}
