/*
 * Code-behind for a WPF dialog whose submit button closes the window with a true DialogResult.
 */
using System.Windows;

namespace Cyverex.CommonUI.Dialogs
{
    public partial class AboutDlg : Window
    {
        public AboutDlg()
        {
            this.InitializeComponent();
        }

        private void buttonSubmit_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
