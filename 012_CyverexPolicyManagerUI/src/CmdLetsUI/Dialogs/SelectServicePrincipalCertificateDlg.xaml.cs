using System.Windows;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SelectServicePrincipalCertificateDlg.xaml: picks the service principal's certificate; its SelectServicePrincipalCertificateViewModel is the DataContext.
    /// </summary>
    public partial class SelectServicePrincipalCertificateDlg : Window
    {
        public SelectServicePrincipalCertificateDlg()
        {
            InitializeComponent();
        }
    }
}
