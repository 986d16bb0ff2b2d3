using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for LicenseFilterSimpleControl.xaml: a cmdlet parameter's simple license filter; its LicenseFilterSimpleViewModel is the DataContext.
    /// </summary>
    public partial class LicenseFilterSimpleControl : UserControl
    {
        public LicenseFilterSimpleControl()
        {
            InitializeComponent();
        }
    }
}
