/*
 * Builds the new business-rules view from its XAML, then requests keyboard focus for the control
 * itself.
 */
using System.Windows;
using System.Windows.Controls;
using Cyverex.PolicyManagerUI.TreeItems;
using Cyverex.PolicyManagerUI.ViewModel;

namespace Cyverex.PolicyManagerUI.View
{
    public partial class BusinessRulesNewView : UserControl
    {
        public BusinessRulesNewView()
        {
            InitializeComponent();
            this.Focus();
        }
    }
}
