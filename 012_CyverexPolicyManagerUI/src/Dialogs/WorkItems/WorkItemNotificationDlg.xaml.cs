using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.WorkItems
{
    /// <summary>
    /// Interaction logic for WorkItemNotificationDlg.xaml: edits a work item notification; its WorkItemNotificationDlgVM is the DataContext.
    /// </summary>
    public partial class WorkItemNotificationDlg : Window
    {
        public WorkItemNotificationDlg()
        {
            InitializeComponent();
        }
    }
}
