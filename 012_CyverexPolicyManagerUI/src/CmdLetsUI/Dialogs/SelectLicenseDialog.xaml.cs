using System.Windows;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SelectLicenseDialog.xaml: picks licenses; its SelectLicenseDialogViewModel is the DataContext.
    /// </summary>
    public partial class SelectLicenseDialog : Window
    {
        public SelectLicenseDialog()
        {
            InitializeComponent();
        }
    }
}
