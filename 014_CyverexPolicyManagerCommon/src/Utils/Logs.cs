using NLog;

namespace Cyverex.PolicyManager.Common.Utils
{
    /// <summary>
    /// The log this library's helpers write to.
    /// </summary>
    public static class Logs
    {
        private static readonly Logger _log = LogManager.GetLogger("Cyverex.PolicyManager.Common");

        public static Logger GetLog()
        {
            return _log;
        }
    }
}
