using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Tells whether a data grid is editing: a cell is in edit mode only as the grid's current cell, so the current
    /// cell's state is the grid's.
    /// </summary>
    public static class DataGridIsInEditModeTracker
    {
        public static bool GetIsInEditMode(DataGrid grid)
        {
            var current = grid.CurrentCell;
            if (current.Column == null || current.Item == null)
                return false;
            return current.Column.GetCellContent(current.Item)?.Parent is DataGridCell cell && cell.IsEditing;
        }
    }
}
