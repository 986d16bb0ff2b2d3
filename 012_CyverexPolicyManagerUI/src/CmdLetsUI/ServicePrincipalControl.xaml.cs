using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for ServicePrincipalControl.xaml: a cmdlet parameter's service principal; its ServicePrincipalViewModel is the DataContext.
    /// </summary>
    public partial class ServicePrincipalControl : UserControl
    {
        public ServicePrincipalControl()
        {
            InitializeComponent();
        }
    }
}
