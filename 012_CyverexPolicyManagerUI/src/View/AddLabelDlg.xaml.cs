using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for AddLabelDlg.xaml: chooses an existing label or names a new one; its AddLabelViewModel
    /// is the DataContext.
    /// </summary>
    public partial class AddLabelDlg : Window
    {
        public AddLabelDlg()
        {
            InitializeComponent();
        }
    }
}
