/*
 * Fills in the host's fully qualified name and an upper-case machine identifier during
 * construction, and derives a token from that identifier. The identifier comes from the first
 * source that yields a usable value: the WMI product UUID, then the registry MachineGuid, then the
 * UUID printed by the wmic command. A source that throws is logged, and the next one is tried.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace Cyverex.PolicyManager
{
    public class SystemEnvironment
    {
        public SystemEnvironment()
        {
            Init();
        }

        /// <summary>
        /// Each source has its own try block, so one failure does not stop the fallbacks. The early
        /// returns skip later sources once SystemId is set, and if all three fail SystemId stays
        /// null.
        /// </summary>
        void Init()
        {
            try
            {
                HostName = DbManager.GetFQDN();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SystemEnvironment>>");
            }

            try
            {
                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct");
                if (managementObjectSearcher != null)
                {
                    foreach (ManagementObject baseObject
                        in managementObjectSearcher.Get())
                    {
                        // The first non-blank UUID wins; if every value is blank, control falls
                        // through to the registry lookup.
                        string uuid = baseObject["UUID"] as string;

                        if (!string.IsNullOrWhiteSpace(uuid))
                        {
                            SystemId = uuid.ToUpper();
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error("Failed to initialize system environment: " + ex.Message);
            }

            try
            {
                // If the key or value cannot be read, the exception is caught below and the wmic
                // fallback runs next.
                using (Microsoft.Win32.RegistryKey registryKey
                    = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guidString = registryKey.GetValue("MachineGuid") as string;
                    Guid guidResult;
                    // Parsing and reformatting through Guid normalizes the text, so for example
                    // braces are dropped before upper-casing.
                    if (!String.IsNullOrEmpty(guidString) && Guid.TryParse(guidString, out guidResult))
                    {
                        SystemId = guidResult.ToString().ToUpper();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error("Failed to initialize system environment: " + ex.Message);
            }

            try
            {
                string uuId = ReadId();
                Guid guidResult;
                // ReadId strips only whitespace and the UUID header, so the output must be exactly
                // one parseable GUID; anything else leaves SystemId unset.
                if (!String.IsNullOrEmpty(uuId) && Guid.TryParse(uuId, out guidResult))
                {
                    SystemId = guidResult.ToString().ToUpper();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error("Failed to initialize system environment: " + ex.Message);
            }
        }

        public string HostName { get; private set; }
        public string SystemId { get; set; }
        
        /// <summary>
        /// Runs the wmic csproduct query through a hidden cmd process. It returns the standard
        /// output with carriage returns, line feeds, spaces and the UUID column header removed.
        /// </summary>
        public string ReadId()
        {
            using (Process p = new Process())
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.FileName = "CMD.exe";
                psi.Arguments = "/C wmic csproduct get UUID";
                p.StartInfo = psi;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                p.WaitForExit();

                return p.StandardOutput.ReadToEnd()
                    .Replace("\r", String.Empty)
                    .Replace("\n", String.Empty)
                    .Replace(" ", String.Empty)
                    .Replace("UUID", String.Empty);
            }
        }

        /// <summary>
        /// Keeps only the letters and digits of SystemId, reverses them and upper-cases the result.
        /// For example, "AB-12" becomes "21BA", and a null SystemId gives an empty string.
        /// </summary>
        public string GetToken()
        {
            return new String((SystemId ?? "").Where(item => Char.IsLetterOrDigit(item)).Reverse().ToArray())
                .ToUpper();
        }
    }
}
