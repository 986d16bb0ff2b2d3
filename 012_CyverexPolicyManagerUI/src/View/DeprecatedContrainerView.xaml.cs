/*
 * Code-behind for the deprecated container view, declared as DeprecetedContrainerView; its
 * constructor only loads the XAML layout and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for DeprecetedContrainerView.xaml
    /// </summary>
    public partial class DeprecetedContrainerView : UserControl
    {
        public DeprecetedContrainerView()
        {
            InitializeComponent();

        }
    }
}
