using System.Windows;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs
{
    /// <summary>
    /// Interaction logic for ConfigureServicePrincipalCertificateDialog.xaml: configures the service principal's certificate; its ConfigureServicePrincipalCertificateViewModel is the DataContext.
    /// </summary>
    public partial class ConfigureServicePrincipalCertificateDialog : Window
    {
        public ConfigureServicePrincipalCertificateDialog()
        {
            InitializeComponent();
        }
    }
}
