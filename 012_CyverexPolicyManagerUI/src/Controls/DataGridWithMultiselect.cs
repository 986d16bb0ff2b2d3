using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Controls
{
    /// <summary>
    /// A DataGrid that hands its selected rows to a DataContext implementing IDataGridSelectedItems: the grid's live
    /// SelectedItems list is given when the DataContext is set and again on each selection change, so the view
    /// model's commands see the rows selected.
    /// </summary>
    public class DataGridWithMultiselect : DataGrid
    {
        public DataGridWithMultiselect()
        {
            DataContextChanged += (sender, e) => PassSelectedItems();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            PassSelectedItems();
        }

        private void PassSelectedItems()
        {
            if (DataContext is IDataGridSelectedItems holder)
                holder.DataGridSelectedItems = SelectedItems;
        }
    }
}
