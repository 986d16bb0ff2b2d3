namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;

/// <summary>
/// Column actions of an annotated column. Mapped onto the client column's mode by value: hide
/// (no action) becomes Disabled, Trigger Clickable and ClickableWithDropdown HasDropdown.
/// </summary>
public enum ColumnActionsMode
{
    hide = 0,
    Trigger = 1,
    ClickableWithDropdown = 2
}
