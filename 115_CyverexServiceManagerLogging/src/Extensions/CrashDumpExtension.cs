using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.IO;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Logging.Contracts.Settings;

namespace Cyverex.ServiceManager.Logging.Extensions
{
    public static class CrashDumpExtension
    {
        /// <summary>
        /// Registers Windows Error Reporting local dumps for the service executable in a Dumps
        /// folder under the log path.
        /// </summary>
        internal static void ConfigureErrorReporting(this IConfiguration configuration)
        {
            var section = configuration.GetSection("LoggerSettings");
            var settings = section?.Get<LoggerSettings>();
            // With no LoggerSettings section, dumps go under the default ProgramData log folder.
            var dumpFolder = Path.Combine(
                (settings?.Path ?? "%ProgramData%\\Cyverex Software\\Guardian\\Logs").ExpandPath() ?? "",
                "Dumps");

            // Writing under HKLM needs administrator rights; any failure only leaves crash dumps
            // off.
            try
            {
                using var werKey = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\Cyverex.Guardian.exe", true);
                //the maximum number of crash dumps to generate for this application.
                werKey.SetValue("DumpCount", 5);
                //the path where the dumps should be stored
                werKey.SetValue("DumpFolder", dumpFolder);
                //the type of crash dump being collected. A value of 2 means a Full Dump.
                werKey.SetValue("DumpType", 2);
            }
            catch
            {
                //something went wrong while setting up our error reporting - do nothing and don't collect crash dumps
            }
        }
    }
}
