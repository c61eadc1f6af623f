using System;
using XMPPLib.messages;

namespace XMPPLib.common
{
    /// <summary>
    /// A stream error, sent to the peer or received from it; the stream is over.
    /// </summary>
    public class StreamErrorException : Exception
    {
        public MessageStreamError.StreamErrorSummarys ErrorSummary { get; private set; }

        public StreamErrorException(MessageStreamError.StreamErrorSummarys summary)
            : base("XMPP stream error: " + summary)
        {
            ErrorSummary = summary;
        }

        public StreamErrorException(MessageStreamError error)
            : this(error.ErrorSummary)
        {
        }
    }

    /// <summary>
    /// The connection closed before the stream did.
    /// </summary>
    public class DisconnectedException : Exception
    {
        public DisconnectedException()
            : base("The XMPP connection was closed.")
        {
        }
    }

    /// <summary>
    /// SASL authentication failed or was aborted.
    /// </summary>
    public class SASLException : Exception
    {
        public MessageSASLFailure Failure { get; private set; }

        public SASLException(MessageSASLFailure failure)
            : base("SASL authentication failed: " + failure.ErrorSummary)
        {
            Failure = failure;
        }
    }
}
