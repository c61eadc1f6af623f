using System.Collections.Concurrent;
using System.Threading;
using log4net.Appender;
using log4net.Core;
using log4net.Util;

namespace LPRCore
{
    /// <summary>
    /// Queues each event and hands it on to the attached appenders on its own thread, so the
    /// logging caller never waits for them.
    /// </summary>
    public class AsyncAppender : AppenderSkeleton
    {
        private readonly AppenderAttachedImpl iAppenders = new AppenderAttachedImpl();
        private readonly BlockingCollection<LoggingEvent> iQueue = new BlockingCollection<LoggingEvent>();
        private Thread iThread;

        public override void ActivateOptions()
        {
            base.ActivateOptions();
            if (iThread == null)
            {
                iThread = new Thread(Forward) { Name = "AsyncAppender", IsBackground = true };
                iThread.Start();
            }
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            // The thread name and message are taken now, while on the caller's thread.
            loggingEvent.Fix = FixFlags.Partial;
            iQueue.Add(loggingEvent);
        }

        private void Forward()
        {
            foreach (var loggingEvent in iQueue.GetConsumingEnumerable())
            {
                lock (iAppenders)
                {
                    iAppenders.AppendLoopOnAppenders(loggingEvent);
                }
            }
        }

        /// <summary>
        /// Delivers what is queued, then ends the thread. The attached appenders are left open:
        /// the Logger's own appender closes this one in turn.
        /// </summary>
        protected override void OnClose()
        {
            iQueue.CompleteAdding();
            if (iThread != null)
            {
                iThread.Join();
            }
        }

        public void AddAppender(IAppender appender)
        {
            lock (iAppenders)
            {
                iAppenders.AddAppender(appender);
            }
        }
    }
}
