namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;

/// <summary>
/// Column actions of an annotated collection column; mapped onto the client column's mode,
/// where hide (no action) becomes Disabled.
/// </summary>
public enum ColumnActionsMode
{
    hide
}
