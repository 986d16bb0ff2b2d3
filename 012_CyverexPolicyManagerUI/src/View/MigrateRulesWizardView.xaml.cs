using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for MigrateRulesWizardView.xaml: migrates deprecated rules; its MigrateRulesWizardVM is the DataContext.
    /// </summary>
    public partial class MigrateRulesWizardView : Window
    {
        public MigrateRulesWizardView()
        {
            InitializeComponent();
        }
    }
}
