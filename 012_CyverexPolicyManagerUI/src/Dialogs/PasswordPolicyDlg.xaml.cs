/*
 * Code-behind for a window that only loads its markup, with no code-side logic.
 */
using Ionic.Zip;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    /// <summary>
    /// Interaction logic for PasswordPolicyDlg.xaml
    /// </summary>
    public partial class PasswordPolicyDlg : Window
    {
        public PasswordPolicyDlg()
        {
            InitializeComponent();
        }
    }
}
