/*
 * Code-behind for an admin unit view. A double-click inside a grid runs the scope-modify command
 * of the item bound to that grid. Switching to tab 1, 2 or 3 fills the matching adapter on the
 * view's WQAdminUnit context the first time that tab is shown.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.TreeItems;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for AdminUnitWebQueryView.xaml
    /// </summary>
    public partial class AdminUnitWebQueryView : UserControl
    {
        public AdminUnitWebQueryView()
        {
            InitializeComponent();
        }
        private void  Row_DoubleClick (object sender, MouseButtonEventArgs e)
        {
            var parent = (DependencyObject)e.OriginalSource;
            // The original source is usually a cell element deep inside the grid, so the loop
            // climbs the visual tree until it reaches the enclosing DataGrid or runs out of
            // parents (null).
            while (parent != null && !(parent is DataGrid))
                parent = VisualTreeHelper.GetParent(parent);

            if (parent != null && parent is DataGrid)
            {
                // The command target is the grid's own DataContext, not the clicked row's item. It
                // runs only when that context is a PSTrusteeMembershipItem with a selected scope
                // item and CanModifyScope returns true.
                if (((DataGrid)parent).DataContext != null && ((DataGrid)parent).DataContext is PSTrusteeMembershipItem)
                {
                    PSTrusteeMembershipItem rItem = (PSTrusteeMembershipItem)((DataGrid)parent).DataContext;
                    if (rItem != null && rItem.SelScopeItem != null && rItem.CanModifyScope())
                    {
                        rItem.ModifyScope.Execute(null);

                    }
                }


            }

        }
        /// <summary>
        /// Same tree walk as Row_DoubleClick, but for grids bound to a PSAttrPolicyItem, with the
        /// same three conditions gating ModifyScope.
        /// </summary>
        private void Row_AttrDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var parent = (DependencyObject)e.OriginalSource;
            while (parent != null && !(parent is DataGrid))
                parent = VisualTreeHelper.GetParent(parent);

            if (parent != null && parent is DataGrid)
            {
                if (((DataGrid)parent).DataContext != null && ((DataGrid)parent).DataContext is PSAttrPolicyItem)
                {
                    PSAttrPolicyItem rItem = (PSAttrPolicyItem)((DataGrid)parent).DataContext;
                    if (rItem != null && rItem.SelScopeItem != null && rItem.CanModifyScope())
                    {
                        rItem.ModifyScope.Execute(null);

                    }
                }


            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so selections in nested grids or combo boxes
            // also bubble up here; testing the source keeps only tab switches.
            if (e.Source is TabControl)
            {
                //if we are clicking on Delegations, Attribute set or Profiles tab, load the data.....

                if (((TabControl)e.Source).SelectedIndex == 1 || ((TabControl)e.Source).SelectedIndex == 2 || ((TabControl)e.Source).SelectedIndex == 3)
                {
                    // Each tab loads lazily: its adapter is filled only while WasInit is false, so
                    // returning to a tab reuses loaded data. Index 0 loads nothing, and the cast
                    // assumes DataContext is a WQAdminUnit.
                    if (((TabControl)e.Source).SelectedIndex == 1 && !((WQAdminUnit)DataContext).PolicyAdapter.WasInit)
                    {
                        ((WQAdminUnit)DataContext).PolicyAdapter.FillDelegation();
                    }
                    else
                    {
                        if (((TabControl)e.Source).SelectedIndex == 2 && !((WQAdminUnit)DataContext).AttributeAdapter.WasInit)
                        {
                            ((WQAdminUnit)DataContext).AttributeAdapter.FillPolicy();
                        }
                        else
                        {
                            if (((TabControl)e.Source).SelectedIndex == 3 && !((WQAdminUnit)DataContext).ProfileAdapter.WasInit)
                            {
                                ((WQAdminUnit)DataContext).ProfileAdapter.FillItems();


                            }
                        }
                    }

                }
            }
        }


    }
}
