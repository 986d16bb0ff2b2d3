/*
 * Sets up logging once per process and then retargets the cmdlet log rule. The flag is volatile
 * and checked again under the lock, so concurrent callers add the NLog listener only once.
 */
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.PowerShell.Diagnostics;

namespace Cyverex.Graph.PowerShell
{
    internal static class LogSystem
    {
        internal static LogLevel GlobalLogLevel = LogLevel.Disabled;

        private readonly static object _sync = new object();
        private static volatile bool _initialized;
        private static CmdletNLogRule _cmdletLogRule;

        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            lock (_sync)
            {
                if (_initialized)
                {
                    return;
                }

                _cmdletLogRule = new CmdletNLogRule("cGraphCmdletFile", "Cyverex.*");
                Log.AddListener(new NLogListener(NLog.LogManager.GetCurrentClassLogger()));

                _initialized = true;
            }
        }

        internal static void InitializeCmdletLog(LogLevel level, string directory)
        {
            Initialize();
            // A GlobalLogLevel other than Disabled overrides the requested level; the directory is
            // always taken from the caller.
            _cmdletLogRule.Reconfigure((GlobalLogLevel == LogLevel.Disabled) ? level : GlobalLogLevel, directory);
        }
    }
}
