/*
 * Code-behind that only loads the control's XAML markup, adding no state, handlers or logic of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for ExtSettingSimpleView.xaml
    /// </summary>
    public partial class ExtSettingSimpleView : UserControl
    {
        public ExtSettingSimpleView()
        {
            InitializeComponent();
        }
    }
}
