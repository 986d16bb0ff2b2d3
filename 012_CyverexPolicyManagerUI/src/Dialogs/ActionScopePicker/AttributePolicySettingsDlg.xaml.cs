using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// Interaction logic for AttributePolicySettingsDlg.xaml: the settings of one attribute policy; its AttributePolicySettingsViewModel is the DataContext.
    /// </summary>
    public partial class AttributePolicySettingsDlg : Window
    {
        public AttributePolicySettingsDlg()
        {
            InitializeComponent();
        }
    }
}
