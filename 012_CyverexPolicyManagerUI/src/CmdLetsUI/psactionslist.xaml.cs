/*
 * A user control that shows a list of actions in a data grid. A double-click on a row runs the
 * ListDblClick callback of the DataContext. That DataContext may be either an ActionListModel or a
 * MembershipActionListModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for PSActionsList.xaml
    /// </summary>
    public partial class PSActionsList : UserControl
    {
        public PSActionsList()
        {
            InitializeComponent();
        }

        private void Row_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //checkbox-columns should not trigger dblclick on row
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            while (dep != null && !(dep is DataGridCell || dep is DataGridColumnHeader))
                dep = VisualTreeHelper.GetParent(dep);

            // A double-click inside a checkbox column is ignored, so toggling the checkbox does
            // not also open the item.
            if (dep is DataGridCell && ((DataGridCell)dep).Column is DataGridCheckBoxColumn)
                return;

            // The ActionListModel case is tried first. The callback runs only when an item is
            // selected and a callback is set, and the return stops the membership check from
            // running too.
            ActionListModel actionListModel = this.DataContext as ActionListModel;
            if (actionListModel != null && actionListModel.SelectedItem != null && actionListModel.ListDblClick != null)
            {
                actionListModel.ListDblClick();
                return;
            }

            // If the context is not an ActionListModel, or its conditions fail, the same check is
            // made for a MembershipActionListModel.
            var posActionListModel = this.DataContext as MembershipActionListModel;
            if (posActionListModel != null && posActionListModel.SelectedItem != null && posActionListModel.ListDblClick != null)
            {
                posActionListModel.ListDblClick();
            }
        }

        private void Header_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
    }
}
