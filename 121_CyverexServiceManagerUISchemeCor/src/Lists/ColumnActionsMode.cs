namespace Cyverex.ServiceManager.UIScheme.Core.Lists;

/**
 * Defines the actions that can be taken for an individual column.
 */
public enum ColumnActionsMode
{
    /**
     * Column is not actionable. This is the default mode.
     */
    Disabled,

    /**
     * The entire column header acts as a button.
     */
    Clickable,

    /**
     * Column header displays a dropdown chevron that on hover, displays additional UI.
     */
    HasDropdown
}
