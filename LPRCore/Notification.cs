using System;

namespace LPRCore
{
    /// <summary>
    /// One log event as the Logger module sends it on its "LogEvent" pin.
    /// </summary>
    public class Notification
    {
        public DateTime TimeStamp { get; set; }
        public string Source { get; set; }
        public string Description { get; set; }
        public EventTypeEnum Level { get; set; }
    }
}
