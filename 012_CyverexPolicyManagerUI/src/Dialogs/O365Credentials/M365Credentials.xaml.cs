/*
 * Code-behind for the M365 credentials dialog window; the constructor only loads its XAML-defined
 * content.
 */
using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// Interaction logic for M365CredentialsDialog.xaml
    /// </summary>
    public partial class M365CredentialsDialog : Window
    {
        public M365CredentialsDialog()
        {
            InitializeComponent();
        }
    }
}
