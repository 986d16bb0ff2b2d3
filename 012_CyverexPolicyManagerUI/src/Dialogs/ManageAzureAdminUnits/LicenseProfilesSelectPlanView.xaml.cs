using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits
{
    /// <summary>
    /// Interaction logic for LicenseProfilesSelectPlanView.xaml: picks license plans; its LicenseProfilesSelectPlanVM is the DataContext.
    /// </summary>
    public partial class LicenseProfilesSelectPlanView : Window
    {
        public LicenseProfilesSelectPlanView()
        {
            InitializeComponent();
        }
    }
}
