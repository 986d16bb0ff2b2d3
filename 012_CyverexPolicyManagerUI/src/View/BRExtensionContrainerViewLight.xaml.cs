/*
 * Code-behind that only loads this control's XAML markup; it keeps no state and handles no events.
 */
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for BRExtensionContrainerViewLight.xaml
    /// </summary>
    public partial class BRExtensionContrainerViewLight : UserControl
    {
        public BRExtensionContrainerViewLight()
        {
            InitializeComponent();
        }
    }
}
