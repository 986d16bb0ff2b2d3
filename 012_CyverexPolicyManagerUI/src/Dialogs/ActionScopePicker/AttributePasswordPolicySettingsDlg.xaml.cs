using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// Interaction logic for AttributePasswordPolicySettingsDlg.xaml: the settings of the password attribute policy; its AttributePasswordPolicySettingsViewModel is the DataContext.
    /// </summary>
    public partial class AttributePasswordPolicySettingsDlg : Window
    {
        public AttributePasswordPolicySettingsDlg()
        {
            InitializeComponent();
        }
    }
}
