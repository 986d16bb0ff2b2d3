namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// The layout mode of details list.
/// </summary>
public enum DetailsListLayoutMode
{
	/// <summary>
	/// Columns retain their calculated width at all times, overflow is hidden, and a horizontal scroll bar appears if needed.
	/// </summary>
	FixedColumns,

	/// <summary>
	/// All columns are resized to fit the <see cref='P:IDetailsList.Width'/>. This is the default layout mode and is recommended when designing new pages and dialogs.
	/// </summary>
	Justified
}
