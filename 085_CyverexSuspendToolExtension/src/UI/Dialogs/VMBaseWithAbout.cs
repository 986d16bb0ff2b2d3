/*
 * Base view model that gives dialogs About/License and configuration-export commands. Both About
 * and License open the same modal AboutDlg, with a flag for which view is active. The dialog is
 * filled from the selected object's server and domain in Context and from this assembly's file
 * version. After it closes, the license display state is refreshed. SaveConfiguration opens an
 * ExportConfig dialog whose callback is the virtual ExportConfig method. Hwnd and Context must be
 * set before the commands run, because they supply the dialog owner and directory details.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.SuspendTool.Extension.AD;
using System.Security.Cryptography;
using System.Windows.Interop;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    public class VMBaseWithAbout: VMBase
    {
        /// <summary>
        /// Set from InitLicInfo's result after the About dialog closes.
        /// </summary>
        protected bool _freeWareMode;

        public string AssemblyProduct
        {
            get
            {
                // Reads the attribute from the assembly that holds this class, not from the
                // caller's assembly.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        /// <summary>
        /// Clears the warning flag and raises change notifications so bound controls re-read the
        /// license text, color and enabled state; always returns false.
        /// </summary>
        public bool InitLicInfo()
        {
            string server;
            string domain;
            Context.GetSelectedObjectServerDomainInfo(out server, out domain);
            FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            IsLicenseWarning = false;
            Notify("LicenseStatusInfo");
            Notify("LicenseColor");
            Notify("IsEnabledControl");
            return false;
        }

        public Window Hwnd { get; set; }
        public ExtensionContext Context { get; set; }
        public bool IsLicenseWarning { get; set; }
        public String LicenseStatusInfo { get; set; }
        /// <summary>
        /// Red while IsLicenseWarning is true, otherwise black; it raises no notification itself,
        /// so InitLicInfo notifies for it.
        /// </summary>
        public Brush LicenseColor
        {
            get
            {
                return (IsLicenseWarning ? Brushes.Red : Brushes.Black);
            }
        }

        private void ShowAbout(bool aboutActive)
        {
            try
            {
                string server;
                string domain;
                Context.GetSelectedObjectServerDomainInfo(out server, out domain);
                string dc = DistinguishedName.DNToFqdn(domain);
                string server_domain = String.Format("LDAP://{0}/{1}", server, domain);
                var myFileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Window dlg = new AboutDlg()
                {
                    DataContext = new AboutDlgViewModel(myFileVersionInfo, "Cyverex Software | Suspend",
                        dc, server_domain,
                        Hwnd, aboutActive, false, true), 
                    Owner = Hwnd };
                dlg.ShowDialog();
                // ShowDialog blocks until the dialog closes, so this refresh sees any change made
                // inside it.
                _freeWareMode = InitLicInfo();
            }
            catch (Exception ex)
            {
                // Any failure, including an unset Context, is logged rather than rethrown.
                ADUCMenuExtension.GetLogger().ErrorException("[Can't Show About/License dialog]", ex);
            }
        }

        public ICommand AboutLink
        {
            get
            {
                // Each read creates a new command that can always execute; true opens the About
                // view, while LicenseLink passes false.
                return new RCommand(() => { ShowAbout(true); }, () => { return true; });
            }
        }

        public ICommand LicenseLink
        {
            get
            {
                return new RCommand(() => { ShowAbout(false); }, () => { return true; });
            }
        }

        /// <summary>
        /// Does nothing by default; subclasses override it to perform the export the dialog
        /// requests.
        /// </summary>
        protected virtual void ExportConfig(Window hwnd)
        {
        }

        public ICommand SaveConfiguration
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            var exportCallback = new ExportConfig.ExportDlg(ExportConfig);
                            var dlg = new ExportConfig(exportCallback) { Owner = Hwnd };
                            dlg.ShowDialog();
                        }
                        catch (Exception ex)
                        {
                            // Export failures are logged at trace level only.
                            ADUCMenuExtension.GetLogger().TraceException("SaveConfiguration", ex);
                        }
                    },
                    () => { return true; });
            }
        }
    }
}
