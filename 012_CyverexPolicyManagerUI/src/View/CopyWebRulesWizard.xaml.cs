/*
 * Wizard window that, once loaded, refreshes all bindings of its CopyWebRulesWizardViewModel and
 * checks SetScopeCheckbox.
 */
using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for CopyWebRulesWizard.xaml
    /// </summary>
    public partial class CopyWebRulesWizard : Window
    { 

        public CopyWebRulesWizard()
        {
            this.InitializeComponent();
            this.Loaded += CopyWebRulesWizardLoaded;
        }

        /// <summary>
        /// DataContext must already be a CopyWebRulesWizardViewModel when Loaded fires; otherwise
        /// the cast throws.
        /// </summary>
        private void CopyWebRulesWizardLoaded(object sender, RoutedEventArgs e)
        {
            ((CopyWebRulesWizardViewModel)this.DataContext).Notify("");
            SetScopeCheckbox.IsChecked = true;
        }
    }
}
