using System;
using System.Diagnostics;

namespace XMPPLib.WCF
{
    /// <summary>
    /// One timeout shared by several calls made one after another: each call gets what the
    /// earlier ones left.
    /// </summary>
    class TimeoutHelper
    {
        private TimeSpan _timeout;
        private Stopwatch _watch = Stopwatch.StartNew();

        public TimeoutHelper(TimeSpan timeout)
        {
            _timeout = timeout;
        }

        /// <summary>
        /// The time left of the timeout, never below zero; TimeSpan.MaxValue (infinite) stays so.
        /// </summary>
        public TimeSpan RemainingTime()
        {
            if (_timeout == TimeSpan.MaxValue)
            {
                return TimeSpan.MaxValue;
            }
            TimeSpan remaining = _timeout - _watch.Elapsed;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }
}
