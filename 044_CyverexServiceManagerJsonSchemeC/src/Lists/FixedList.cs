using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// This Type is like DetailsList.
/// It means that properties and fields are same as DetailsList.
/// </summary>
public class FixedList : FormField, IGridBasedList
{
    /// <summary>
    /// A form field that shows a grid from inline Items only; it has no Url.
    /// </summary>
    public DetailsListLayoutMode LayoutMode { get; set; }
    public SelectionMode SelectionMode { get; set; }
    public IEnumerable<Column>? Columns { get; set; }
    public SortingOptions? SortingOptions { get; set; }
    /// <summary>
    /// Rows typed as object, so each is serialized by its runtime type.
    /// </summary>
    public IEnumerable<object>? Items { get; set; }
    public string? NoItemsText { get; set; }
    public bool? Compact { get; set; }
}
