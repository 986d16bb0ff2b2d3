/*
 * Code-behind for a user control. Its constructor only loads the content defined in XAML, and the
 * class holds no other logic.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.View;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for PSDynamicGroupRestrictView.xaml
    /// </summary>
    public partial class PSDynamicGroupRestrictView : UserControl
    {
        public PSDynamicGroupRestrictView()
        {
            InitializeComponent();
        }
    }
}
