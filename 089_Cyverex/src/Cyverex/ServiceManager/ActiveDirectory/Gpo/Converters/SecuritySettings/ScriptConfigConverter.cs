/*
 * Maps the PowerShell run-order choices for startup, shutdown, logon and logoff scripts into one
 * gpoScriptsConfigSettings entry, always named Settings, under the Scripts path.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
   internal class ScriptConfigConverter : GpoSettingConverterBase
   {
      public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
      {
         return new gpoScriptsConfigSettings
         {
            name = "Settings",
            startupPSRunOrder = Get<psRunOrder?>(input, "StartupPSRunOrder"),
            shutdownPSRunOrder = Get<psRunOrder?>(input, "ShutdownPSRunOrder"),
            logonPSRunOrder = Get<psRunOrder?>(input, "LogonPSRunOrder"),
            logoffPSRunOrder = Get<psRunOrder?>(input, "LogoffPSRunOrder"),

            path = string.Join('/', context.Path, ResPath.Scripts)
         };
      }
   }
}
