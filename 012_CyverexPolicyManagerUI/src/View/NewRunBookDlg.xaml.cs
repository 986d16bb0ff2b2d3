using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for NewRunBookDlg.xaml: creates a runbook; its NewRunbookViewModel is the DataContext.
    /// </summary>
    public partial class NewRunBookDlg : Window
    {
        public NewRunBookDlg()
        {
            InitializeComponent();
        }
    }
}
