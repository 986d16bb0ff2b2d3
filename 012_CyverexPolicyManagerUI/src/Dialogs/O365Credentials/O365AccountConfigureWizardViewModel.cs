using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// The Microsoft 365 account wizard's entry points.
    /// </summary>
    public static class O365AccountConfigureWizardViewModel
    {
        /// <summary>Tells that the account needs multi-factor authentication (the account error dialog, with the service's details).</summary>
        public static void ShowMfaError(Window owner, Window hwnd, string details)
        {
            M365AccountErrorViewModel.Show(owner ?? hwnd, Properties.Resources.M365AccountMFAError, details);
        }
    }
}
