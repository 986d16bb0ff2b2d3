/*
 * Code-behind for a window that only loads its markup, with no code-side logic.
 */
using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    /// <summary>
    /// Interaction logic for ActionsScopeSelectionDlg.xaml
    /// </summary>
    public partial class ActionsScopeSelectionDlg : Window
    {
        public ActionsScopeSelectionDlg()
        {
            InitializeComponent();
        }
    }
}
