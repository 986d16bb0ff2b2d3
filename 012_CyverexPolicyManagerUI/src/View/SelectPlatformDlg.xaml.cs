using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for SelectPlatformDlg.xaml: picks the platform of a new rule; its SelectPlatformVM is the DataContext.
    /// </summary>
    public partial class SelectPlatformDlg : Window
    {
        public SelectPlatformDlg()
        {
            InitializeComponent();
        }
    }
}
