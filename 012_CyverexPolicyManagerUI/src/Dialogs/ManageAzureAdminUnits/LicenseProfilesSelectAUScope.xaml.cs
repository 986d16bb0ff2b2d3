using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits
{
    /// <summary>
    /// Interaction logic for LicenseProfilesSelectAUScope.xaml: picks the admin units of a licence scope; its
    /// LicenseProfilesSelectAUScopeVM is the DataContext.
    /// </summary>
    public partial class LicenseProfilesSelectAUScope : Window
    {
        public LicenseProfilesSelectAUScope()
        {
            InitializeComponent();
        }
    }
}
