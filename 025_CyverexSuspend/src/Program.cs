/*
 * Command-line entry point that parses switches and then either shows the About dialog and exits,
 * or runs license maintenance: resetting the stored count and/or counting directory accounts for a
 * given domain. The product name read from assembly attributes and the file version feed both the
 * license calls and a machine-wide mutex that stops two counts of the same product version from
 * running at once.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using Cyverex.License;
using System.DirectoryServices;
using NDesk.Options;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;

namespace Cyverex.Suspend
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool showAbout = false;
            bool countUsers = false;
            bool forseReset = false;
            bool resetCount = false;
            bool startEval = false;
            string domainDN = string.Empty;

            var p = new OptionSet() {
             { "a|About", String.Format("Show About dialog"), v => { showAbout = true; } },
             { "d|Domain=", "Domain DN to calc users.", v => { domainDN = v; } },
             { "StartEvaluation", "clear all", v => { startEval = true; } },
             { "CountNow", "Count users in domain, specify Domain", v => { countUsers = true; } } ,
             { "ResetCount", "Reset count", v => { resetCount = true; } } ,
             { "ForceReset", "clear license", v => { forseReset = true; } }           
             };

            // Any malformed option ends the program silently, with no usage output.
            try
            {
                p.Parse(args);
            }
            catch (OptionException)
            {
                return;
            }

            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            // About takes precedence and returns before any reset or count, even if those switches
            // were also given. A supplied domain DN is shown as a dotted name.
            if (showAbout)
            {
                var appDescription = new App();
                appDescription.InitDictionaries();
                string DNSName = string.Empty;
                if (!string.IsNullOrWhiteSpace(domainDN))
                {
                    DNSName = DistinguishedName.DNToFqdn(domainDN);
                }
                var aboutDlg = new AboutDlg();
                aboutDlg.DataContext = new AboutDlgViewModel(fvi, "Cyverex Software | Suspend", DNSName, string.Empty, null, true, false, true);
                aboutDlg.Owner = null;
                aboutDlg.ShowDialog();
                appDescription.ShutDownWPF();
                return;
            }

            // Reset and count are checked independently, so passing both resets first and then
            // counts.
            if (resetCount)
            {
                LicenseValidator.ResetCount(fvi, Program.AssemblyProduct);
            }
            // CountNow without a Domain value does nothing.
            if (countUsers && !string.IsNullOrWhiteSpace(domainDN))
            {
                // The Global prefix makes the name visible across all sessions; including the
                // version means different versions do not block each other.
                string mutexName = String.Format("Global\\{0}_{1}", Program.AssemblyProduct, fvi.ProductVersion);
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    // A zero timeout returns false at once if another process holds the mutex, so
                    // this instance exits instead of waiting.
                    if (!mutex.WaitOne(0, false))
                        return;

                    LicenseValidator.CountADAccounts(domainDN, fvi, Program.AssemblyProduct);
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Returns the first AssemblyProductAttribute's text, or an empty string if the assembly
        /// has none, which would leave the mutex name with an empty product part.
        /// </summary>
        public static string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }
    }


}
