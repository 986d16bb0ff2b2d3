/*
 * Gives callers the log4net logger named "default", set up where possible to write every level to
 * a size-rolled file, logs\plugins.log, beside the executing assembly. CreateDefault fetches the
 * logger and hands its underlying Logger to ConfigureLogger. Any exception there is swallowed, so
 * the caller still gets a usable logger, only without this file output. The layout and the
 * appender are each activated before the appender is attached, as log4net needs.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.IO;
using System.Reflection;

namespace Cyverex.Plugins.Logging
{
    public static class LoggerFactory
    {
        public static ILog CreateDefault()
        {
            var logger = LogManager.GetLogger("default");

            try
            {
                ConfigureLogger(((ILoggerWrapper)logger).Logger as Logger);
            }
            catch
            {
            }

            return logger;
        }


        private static void ConfigureLogger(Logger logger)
        {
            var logFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"logs\plugins.log");
            var dir = Path.GetDirectoryName(logFile);

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            Level logLevel = Level.All;

            // Clears earlier appenders so that a repeated CreateDefault, which gets the same named
            // logger back, does not write each line twice.
            logger.RemoveAllAppenders();

            var logLayout = @"%date{yyyy-MM-dd HH:mm:ss.fff},%level,%thread: %message%newline";

            RollingFileAppender roller = new RollingFileAppender();
            PatternLayout patternLayout = new PatternLayout
            {
                ConversionPattern = logLayout,
            };
            patternLayout.ActivateOptions();
            roller.AppendToFile = true;
            roller.File = logFile;
            roller.Layout = patternLayout;
            roller.MaxSizeRollBackups = 5;
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ImmediateFlush = true;
            // MinimalLock holds the file only while writing, so another process can write to the
            // same file.
            roller.LockingModel = new FileAppender.MinimalLock();
            roller.PreserveLogFileNameExtension = true;
            roller.CountDirection = 1;
            roller.Threshold = logLevel;
            roller.ActivateOptions();
            logger.AddAppender(roller);

            logger.Level = logLevel;
            logger.Repository.Configured = true;

        }
    }
}
