using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for FamilyGroupsGroupByDlg.xaml: picks the attribute a family of groups is grouped by; its FamilyGroupsGroupByViewModel is the DataContext.
    /// </summary>
    public partial class FamilyGroupsGroupByDlg : Window
    {
        public FamilyGroupsGroupByDlg()
        {
            InitializeComponent();
        }
    }
}
