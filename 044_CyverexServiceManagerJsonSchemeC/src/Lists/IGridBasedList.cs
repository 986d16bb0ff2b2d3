using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// Shared shape of grid lists; Items are raw rows read by Columns.
/// </summary>
public interface IGridBasedList
{
	/// <summary>
	/// All columns.
	/// </summary>
	IEnumerable<Column> Columns { get; }

	/// <summary>
	/// Makes the row height smaller.
	/// </summary>
	bool? Compact { get; }

	/// <summary>
	/// The data items.
	/// </summary>
	IEnumerable<object?> Items { get; }

	/// <summary>
	/// The layout mode of the list.
	/// </summary>
	DetailsListLayoutMode LayoutMode { get; }

	/// <summary>
	/// Text to prompt user when there are no rows...
	/// </summary>
	string? NoItemsText { get; }

	/// <summary>
	/// The selection mode of the list.
	/// </summary>
	SelectionMode SelectionMode { get; }
	/// <summary>
	/// How the rows can be sorted.
	/// </summary>
	SortingOptions SortingOptions { get; }
}
