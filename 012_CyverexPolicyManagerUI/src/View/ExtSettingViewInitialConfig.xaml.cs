/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ExtSettingViewInitialConfig.xaml
    /// </summary>
    public partial class ExtSettingViewInitialConfig : UserControl
    {
        public ExtSettingViewInitialConfig()
        {
            InitializeComponent();
        }
    }
}
