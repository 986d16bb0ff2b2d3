using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ModifyRules
{
    /// <summary>
    /// Interaction logic for ModifyRulesView.xaml: modifies the rules of a folder; its ModifyRulesVM is the DataContext.
    /// </summary>
    public partial class ModifyRulesView : Window
    {
        public ModifyRulesView()
        {
            InitializeComponent();
        }
    }
}
