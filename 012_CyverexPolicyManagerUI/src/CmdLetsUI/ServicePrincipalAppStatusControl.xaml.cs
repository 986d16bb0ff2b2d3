using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for ServicePrincipalAppStatusControl.xaml: a cmdlet parameter's service principal application status; its ServicePrincipalAppStatusViewModel is the DataContext.
    /// </summary>
    public partial class ServicePrincipalAppStatusControl : UserControl
    {
        public ServicePrincipalAppStatusControl()
        {
            InitializeComponent();
        }
    }
}
