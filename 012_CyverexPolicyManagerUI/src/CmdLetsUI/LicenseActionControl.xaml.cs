using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for LicenseActionControl.xaml: a cmdlet parameter's license action; its LicenseActionViewModel is the DataContext.
    /// </summary>
    public partial class LicenseActionControl : UserControl
    {
        public LicenseActionControl()
        {
            InitializeComponent();
        }
    }
}
