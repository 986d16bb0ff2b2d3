/*
 * Reads the install folder from the machine registry, falling back to a fixed default. It then
 * runs an embedded init script in the caller's current runspace with that folder preset as
 * $InstallCAFolder. The script's output is returned, and its first error is rethrown as an
 * exception.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Management.Automation;

namespace Cyverex.Graph.PowerShell.BuiltinScripts
{
    public static class ModuleIntializer
    {
        public const string DefaultCAInstallationPath = @"C:\Program Files\Cyverex Software\AdminAssistant\";

        public static string GetCAInstallPath()
        {
            string result = DefaultCAInstallationPath;
            try
            {
                using (RegistryKey currentUserKey = Registry.LocalMachine.OpenSubKey(@"Software\Daltator\Administrator"))
                {
                    if (currentUserKey != null)
                    {
                        // The default is returned when the value is absent. A non-string value
                        // becomes null through the as cast, and a null or whitespace value keeps
                        // the default, as does any exception while opening or reading the key.
                        string installPath = currentUserKey.GetValue("InstallPath", DefaultCAInstallationPath) as string;
                        if (!string.IsNullOrWhiteSpace(installPath))
                        {
                            result = installPath;
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = DefaultCAInstallationPath;
            }

            return result;
        }

        public static Collection<PSObject> Initialize()
        {
            var powershell = System.Management.Automation.PowerShell.Create(RunspaceMode.CurrentRunspace);

            // Single quotes inside the path are doubled so the path stays one single-quoted
            // literal, e.g. a'b becomes a''b.
            var installPath = System.Management.Automation.Language.CodeGeneration.EscapeSingleQuotedStringContent(GetCAInstallPath());
            powershell.AddScript($"$InstallCAFolder = '{installPath}'");
            powershell.Invoke();


            // Clearing the first script means the next Invoke runs only the init script.
            powershell.Commands.Clear();
            powershell.AddScript(Resources.InitScript);
            var res = powershell.Invoke();
            if (powershell.HadErrors)
            {
                if (powershell.Streams?.Error == null)
                {
                    throw new RuntimeException();
                }

                throw powershell.Streams.Error[0].Exception;
            }

            return res;
        }
    }
}
