using System.Windows;
using System.Windows.Controls;
using Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SelectServicePrincipalCertificateDlg.xaml: picks the service principal's certificate
    /// file and its password; its SelectServicePrincipalCertificateViewModel is the DataContext.
    /// </summary>
    public partial class SelectServicePrincipalCertificateDlg : Window
    {
        public SelectServicePrincipalCertificateDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A password box's text cannot be bound, so each change is handed to the view model here.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is SelectServicePrincipalCertificateViewModel vm)
                vm.Password = ((PasswordBox)sender).Password;
        }
    }
}
