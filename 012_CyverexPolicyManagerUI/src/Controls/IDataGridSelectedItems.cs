/*
 * Lets a control hand its data grid's current selection list to a view model.
 */
using System.Collections;

namespace Cyverex.PolicyManagerUI.Controls
{
    public interface IDataGridSelectedItems
    {
        IList DataGridSelectedItems { get; set; }
    }
}
