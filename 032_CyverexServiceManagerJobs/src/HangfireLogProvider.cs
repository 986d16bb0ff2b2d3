using System;
using Hangfire.Logging;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// Hands Hangfire's own log lines to the service log. Until UseJobServices sets InnerLogger the
    /// lines are dropped.
    /// </summary>
    internal class HangfireLogProvider : ILogProvider, ILog
    {
        internal static log4net.ILog InnerLogger { get; set; }

        public ILog GetLogger(string name) => this;

        public bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null)
        {
            var logger = InnerLogger;
            if (logger == null)
            {
                return false;
            }

            // A call without a message only asks whether the level is on.
            switch (logLevel)
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
                    if (messageFunc != null) logger.Debug($"Hangfire: {messageFunc()}", exception);
                    return logger.IsDebugEnabled;
                case LogLevel.Info:
                    if (messageFunc != null) logger.Info($"Hangfire: {messageFunc()}", exception);
                    return logger.IsInfoEnabled;
                case LogLevel.Warn:
                    if (messageFunc != null) logger.Warn($"Hangfire: {messageFunc()}", exception);
                    return logger.IsWarnEnabled;
                default:
                    if (messageFunc != null) logger.Error($"Hangfire: {messageFunc()}", exception);
                    return logger.IsErrorEnabled;
            }
        }
    }
}
