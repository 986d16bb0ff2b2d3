using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// Interaction logic for AttributePolicySettingsMultiDlg.xaml: the settings of several attribute policies at once; its AttributePolicySettingsMultiViewModel is the DataContext.
    /// </summary>
    public partial class AttributePolicySettingsMultiDlg : Window
    {
        public AttributePolicySettingsMultiDlg()
        {
            InitializeComponent();
        }
    }
}
