/*
 * Code-behind for a user control; the constructor only loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for PSDynamicGroupView.xaml
    /// </summary>
    public partial class PSDynamicGroupView : UserControl
    {
        public PSDynamicGroupView()
        {
            InitializeComponent();
        }
    }
}
