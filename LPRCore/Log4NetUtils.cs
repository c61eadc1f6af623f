using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace LPRCore
{
    /// <summary>
    /// Programmatic access to the log4net hierarchy of LPRCore.
    /// </summary>
    public static class Log4NetUtils
    {
        public static log4net.Repository.Hierarchy.Logger GetRootLogger()
        {
            return ((Hierarchy)LogManager.GetRepository(typeof(Log4NetUtils).Assembly)).Root;
        }

        /// <summary>
        /// Attaches the appender and marks the hierarchy configured, which log4net needs before
        /// it passes on any event.
        /// </summary>
        public static void AddAppender(log4net.Repository.Hierarchy.Logger logger, IAppender appender)
        {
            logger.AddAppender(appender);
            logger.Hierarchy.Configured = true;
        }
    }
}
