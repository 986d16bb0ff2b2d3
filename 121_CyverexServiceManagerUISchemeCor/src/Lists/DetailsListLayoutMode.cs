namespace Cyverex.ServiceManager.UIScheme.Core.Lists;

/**
 * Describes the layout mode of the DetailsList.
 */
public enum DetailsListLayoutMode
{
    /**
     * Use this value to control column sizing via the onRender callback for each column.
     * The columns will remain fixed at the size provided.
     */
    FixedColumns,

    /**
     * Use this value to allow the list to grow or shrink its columns based on list width.
     * The column size provided is treated as a minimum size.
     */
    Justified
}
