/*
 * Code-behind for a user control that adds no behaviour; the constructor just loads its XAML
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for SelectExtensionsViewInitialConfig.xaml
    /// </summary>
    public partial class SelectExtensionsViewInitialConfig : UserControl
    {
        public SelectExtensionsViewInitialConfig()
        {
            InitializeComponent();
        }
    }
}
