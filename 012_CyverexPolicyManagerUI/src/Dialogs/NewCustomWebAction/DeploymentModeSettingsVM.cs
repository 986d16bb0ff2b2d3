/*
 * View models for two small WPF settings dialogs, each bound to the window passed to its
 * constructor. Setting a property raises a change notification through Notify. The OK command
 * marks the dialog as accepted and closes it, so the caller reads the chosen values after
 * ShowDialog returns true.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.NewCustomWebAction
{
    public class DeploymentModeSettingsVM : VMBase
    {
        bool _isDiagData = false;
        /// <summary>
        /// Stays LiveProduction unless the dialog changes it.
        /// </summary>
        ActivationWizardViewVM.InstallationTypeMode _installationType = ActivationWizardViewVM.InstallationTypeMode.LiveProduction;

        public DeploymentModeSettingsVM(Window hwnd)
        {
            this.Hwnd = hwnd;
        }

        public bool IsDiagData { get => _isDiagData; set { _isDiagData = value; Notify(() => IsDiagData); } }
        public ActivationWizardViewVM.InstallationTypeMode InstallationType { get => _installationType; set { _installationType = value; Notify(() => InstallationType); } }
        private Window Hwnd { get; set; }

        /// <summary>
        /// A new RCommand is built on every read of this property, and its can-execute check
        /// returns true, so OK is never disabled.
        /// </summary>
        public ICommand OKCommand => new RCommand(() =>
        {
            // DialogResult can only be set on a window opened with ShowDialog, and true is the
            // value ShowDialog returns to the caller.
            this.Hwnd.DialogResult = true;
            this.Hwnd.Close();

        }, () =>
        {
            return true;
        });

    }

    public class DiagnosticDataSettingsVM : VMBase
    {
        bool _isDiagData = false;


        public DiagnosticDataSettingsVM(Window hwnd)
        {
            this.Hwnd = hwnd;
        }

        public bool IsDiagData { get => _isDiagData; set { _isDiagData = value; Notify(() => IsDiagData); } }

        /// <summary>
        /// Opens the support article through RootNode.GoToUrl, and the link is never disabled.
        /// </summary>
        public ICommand TelemtryActivationLinkCmd => new RCommand(() =>
        {
            RootNode.GoToUrl(@"https://support.example/hc/en-us/articles/24670771017101");

        }, () =>
        {
            return true;
        });

        private Window Hwnd { get; set; }

        public ICommand OKCommand => new RCommand(() =>
        {
            this.Hwnd.DialogResult = true;
            this.Hwnd.Close();

        }, () =>
        {
            return true;
        });
    }
}
