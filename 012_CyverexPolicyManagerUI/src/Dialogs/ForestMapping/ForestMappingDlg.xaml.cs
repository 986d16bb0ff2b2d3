using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ForestMapping
{
    /// <summary>
    /// Interaction logic for ForestMappingDlg.xaml: edits a forest mapping; its ForestMappingVM is the DataContext.
    /// </summary>
    public partial class ForestMappingDlg : Window
    {
        public ForestMappingDlg()
        {
            InitializeComponent();
        }
    }
}
