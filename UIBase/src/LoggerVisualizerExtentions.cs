namespace UIBase
{
    using System;
    using log4net;
    using log4net.Core;

    /// <summary>
    /// Logs events with the properties that SLLoggerAppender reads: DISPLAY_EVENT sends warnings and
    /// information to the native log, IGNORE_EVENT keeps errors out of it.
    /// </summary>
    public static class LoggerVisualizerExtentions
    {
        public static void WarnSL(this ILog log, string message, Exception exception = null)
        {
            Log(log, Level.Warn, message, exception, "DISPLAY_EVENT");
        }

        public static void InfoSL(this ILog log, string message)
        {
            Log(log, Level.Info, message, null, "DISPLAY_EVENT");
        }

        public static void ErrorNoSL(this ILog log, string message, Exception exception = null)
        {
            Log(log, Level.Error, message, exception, "IGNORE_EVENT");
        }

        private static void Log(ILog log, Level level, string message, Exception exception, string property)
        {
            if (!log.Logger.IsEnabledFor(level))
            {
                return;
            }

            var loggingEvent = new LoggingEvent(typeof(LoggerVisualizerExtentions), log.Logger.Repository, log.Logger.Name, level, message, exception);
            loggingEvent.Properties[property] = true;
            log.Logger.Log(loggingEvent);
        }
    }
}
