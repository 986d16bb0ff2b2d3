using System.Windows;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    /// <summary>
    /// Interaction logic for ScheduledOperationDlg.xaml: edits a scheduled operation; its ScheduledOperationVM is the DataContext.
    /// </summary>
    public partial class ScheduledOperationDlg : Window
    {
        public ScheduledOperationDlg()
        {
            InitializeComponent();
        }
    }
}
