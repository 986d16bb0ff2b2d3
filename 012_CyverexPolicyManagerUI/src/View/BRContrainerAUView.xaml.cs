/*
 * Code-behind for the business-rules container admin unit view; the constructor only builds the
 * XAML-defined content and adds no handlers or state of its own.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Business.AdminUnitBussines;
using Cyverex.PolicyManagerUI.Tree;
using Cyverex.PolicyManagerUI.TreeItems;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.DataAnnotations;
using Cyverex.PolicyManagerUI.Business.AdminUnit;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for BRContrainerAUView.xaml
    /// </summary>
    public partial class BRContrainerAUView : UserControl
    {
        public BRContrainerAUView()
        {
            InitializeComponent();
        }
    }
}
