using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for ServicePrincipalConfiguredControl.xaml: a cmdlet parameter's configured service principal; its ServicePrincipalConfiguredViewModel is the DataContext.
    /// </summary>
    public partial class ServicePrincipalConfiguredControl : UserControl
    {
        public ServicePrincipalConfiguredControl()
        {
            InitializeComponent();
        }
    }
}
