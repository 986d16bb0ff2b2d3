/*
 * Window whose Loaded handler starts ConfigureAccountCommand, so configuration begins as soon as
 * it appears. DataContext must already be an M365ConfigureAccountViewModel, or the cast throws.
 */
using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// Interaction logic for M365ConfigureAccountSplash.xaml
    /// </summary>
    public partial class M365ConfigureAccountSplash : Window
    {
        public M365ConfigureAccountSplash()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((M365ConfigureAccountViewModel)DataContext).ConfigureAccountCommand.Execute(null);
        }
    }
}
