using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits
{
    /// <summary>
    /// Interaction logic for SelectManageAzureAdminUnitsView.xaml: picks Azure administrative units; its SelectAzureAdminUnitsVM is the DataContext.
    /// </summary>
    public partial class SelectManageAzureAdminUnitsView : Window
    {
        public SelectManageAzureAdminUnitsView()
        {
            InitializeComponent();
        }
    }
}
