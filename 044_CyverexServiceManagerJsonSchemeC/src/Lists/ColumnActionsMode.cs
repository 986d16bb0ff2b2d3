namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// Behavior of user interaction with the column.
/// </summary>
public enum ColumnActionsMode
{
	/// <summary>
	/// Disabled ignores clicks; HasDropdown opens a column menu.
	/// </summary>
	Disabled,
	Clickable,
	HasDropdown
}
