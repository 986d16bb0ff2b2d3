/*
 * Code-behind that only loads this control's XAML markup; it adds no state, handlers or logic.
 */
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for BRExtensionContrainerView.xaml
    /// </summary>
    public partial class BRExtensionContrainerView : UserControl
    {
        public BRExtensionContrainerView()
        {
            InitializeComponent();
        }
    }
}
