using NLog;

namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// The extension's NLog logger; NLog's configuration beside the add-in decides where it writes.
    /// </summary>
    public static class Nloger
    {
        public static Logger GetLoger()
        {
            return LogManager.GetLogger("Cyverex.SuspendTool");
        }

        /// <summary>
        /// Flushes and closes the targets before the process or domain goes away.
        /// </summary>
        public static void TurnOffLoging()
        {
            LogManager.Shutdown();
        }
    }
}
