using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder
{
    /// <summary>
    /// Interaction logic for ExpressionBuilderDlg.xaml: the generation expression builder; its ExpressionBuilderViewModel is the DataContext.
    /// </summary>
    public partial class ExpressionBuilderDlg : Window
    {
        public ExpressionBuilderDlg()
        {
            InitializeComponent();
        }
    }
}
