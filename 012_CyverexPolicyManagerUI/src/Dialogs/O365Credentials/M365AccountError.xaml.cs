/*
 * Code-behind for the account error dialog window: it loads the XAML layout and lets the user drag
 * the window by pressing on its grid.
 */
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// Interaction logic for M365AccountError.xaml
    /// </summary>
    public partial class M365AccountError : Window
    {
        public M365AccountError()
        {
            InitializeComponent();
        }

        private void GridMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, so a press with any other button
            // is ignored.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
