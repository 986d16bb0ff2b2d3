using NLog;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The log the console's view models write their trace to; NLog's configuration decides where it goes.
    /// </summary>
    public static class PM
    {
        private static readonly Logger Log = LogManager.GetLogger("Cyverex.PolicyManagerUI");

        public static Logger GetLog()
        {
            return Log;
        }
    }
}
