/*
 * Code-behind that only loads the wizard window's XAML layout and adds no behaviour of its own.
 */
using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// Interaction logic for O365AccountConfigureWizard.xaml.
    /// </summary>
    public partial class O365AccountConfigureWizard : Window
    {
        public O365AccountConfigureWizard()
        {
            this.InitializeComponent();
        }
    }
}
