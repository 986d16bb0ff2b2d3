using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder
{
    /// <summary>
    /// Interaction logic for TokenEditDlg.xaml: edits one token of a generation expression; its EditTokenViewModel is the DataContext.
    /// </summary>
    public partial class TokenEditDlg : Window
    {
        public TokenEditDlg()
        {
            InitializeComponent();
        }
    }
}
