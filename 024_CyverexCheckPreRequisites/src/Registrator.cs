using NLog;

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
    }
}
