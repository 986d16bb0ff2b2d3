using System;
using System.IO;
using System.Linq;
using NLog;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace Cyverex.ResourceUsage
{
    /// <summary>
    /// The logger the tools of this family write their trace to; NLog's configuration decides where it goes.
    /// </summary>
    public static class Registrator
    {
        private static readonly Logger Log = LogManager.GetLogger("Cyverex");

        public static Logger GetLog()
        {
            return Log;
        }

        /// <summary>
        /// The file NLog's configuration writes this log to now (its first file target, also behind a wrapper such as
        /// an async one), as a full path; null when the log goes to no file.
        /// </summary>
        public static string GetLogPath()
        {
            var targets = LogManager.Configuration?.AllTargets;
            var file = targets?.Select(Unwrap).OfType<FileTarget>().FirstOrDefault();
            if (file?.FileName == null)
                return null;
            var path = file.FileName.Render(new LogEventInfo(LogLevel.Trace, Log.Name, string.Empty) { TimeStamp = DateTime.Now });
            return string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
        }

        private static Target Unwrap(Target target)
        {
            while (target is WrapperTargetBase wrapper)
                target = wrapper.WrappedTarget;
            return target;
        }
    }
}
