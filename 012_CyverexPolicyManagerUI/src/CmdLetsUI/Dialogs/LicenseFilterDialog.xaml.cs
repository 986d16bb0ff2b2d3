using System.Windows;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs
{
    /// <summary>
    /// Interaction logic for LicenseFilterDialog.xaml
    /// </summary>
    public partial class LicenseFilterDialog : Window
    {
        /// <summary>
        /// Confirmation window with only OK and Cancel buttons; it has no logic of its own.
        /// </summary>
        public LicenseFilterDialog()
        {
            InitializeComponent();
        }
    }
}
