namespace Cyverex.ServiceManager.UIScheme.Core.Lists;

/**
 * Describes the selection mode of the DetailsList.
 */
public enum SelectionMode
{

    /**
     * Selecting items is not possible. No selection checkboxes are shown when this mode is selected.
     */
    None,

    /**
     * User can only select one item at a time. Radio buttons are shown when using this mode.
     */
    Single,

    /**
     * User can select all items, range of items, or individual items. Checkboxes are shown when using this mode.
     */
    Multiple
}
