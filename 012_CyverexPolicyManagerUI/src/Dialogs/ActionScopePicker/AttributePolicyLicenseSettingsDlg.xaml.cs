using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// Interaction logic for AttributePolicyLicenseSettingsDlg.xaml: the settings of the license options attribute policy; its AttributePolicySettingsViewModel is the DataContext.
    /// </summary>
    public partial class AttributePolicyLicenseSettingsDlg : Window
    {
        public AttributePolicyLicenseSettingsDlg()
        {
            InitializeComponent();
        }
    }
}
