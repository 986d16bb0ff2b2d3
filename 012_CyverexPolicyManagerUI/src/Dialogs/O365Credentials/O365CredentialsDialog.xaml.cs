/*
 * Window code-behind whose constructor only builds the controls declared in the matching XAML; no
 * other state or logic lives here.
 */
using System.Windows;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// Interaction logic for O365CredentialsDialog.xaml
    /// </summary>
    public partial class O365CredentialsDialog : Window
    {
        public O365CredentialsDialog()
        {
            InitializeComponent();
        }
    }
}
