/*
 * Code-behind for a control that starts scope editing when a row in one of its data grids is
 * double-clicked. Row_DoubleClick climbs from the clicked element to the enclosing DataGrid and
 * runs the membership item's ModifyScope command when that is allowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.TreeItems;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for RoleView.xaml
    /// </summary>
    public partial class RoleView : UserControl
    {
      
        public RoleView()
        {
            InitializeComponent();
        }

        private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject originalSource = (DependencyObject)e.OriginalSource;

            // Walks up the visual tree; a click outside any DataGrid runs out at the root and ends
            // with null, so nothing happens.
            while ((originalSource != null) && !(originalSource is DataGrid))
                originalSource = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);

            if (originalSource != null)
                if (originalSource is DataGrid)
                    if (((DataGrid) originalSource).DataContext != null)
                        if (((DataGrid) originalSource).DataContext is PSTrusteeMembershipItem)
                        {
                            var tmp = (PSTrusteeMembershipItem) ((DataGrid) originalSource).DataContext;

                            // Runs the command only when a scope is selected and CanModifyScope
                            // returns true.
                            if (tmp != null && tmp.SelScopeItem != null && tmp.CanModifyScope())
                                tmp.ModifyScope.Execute(null);
                        }
        }
    }
}
