using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// This Type is like a Table.
/// This class has all of Column and required props.
/// </summary>
public class DetailsList : UIItem, IGridBasedList
{
    /// <summary>
    /// [Required] source of the rows. Static rows can also be given through Items.
    /// </summary>
    [Required]
    public string Url { get; set; } = default!;
    public string? GroupBy { get; set; }
    public string? NotificationSource { get; set; }
    /// <summary>
    /// Null leaves the page size to the client.
    /// </summary>
    public int? PageSize { get; set; }
    public SortingOptions? SortingOptions { get; set; }
    public string? LoadMoreText { get; set; }
    /// <summary>
    /// A non-nullable enum, so it is always sent and defaults to the enum's zero value.
    /// </summary>
    public NotificationMode NotificationMode { get; set; }
    public bool? InvokeItemByOneClick { get; set; }
    public bool? Compact { get; set; }
    /// <summary>
    /// If true than table embedded in another list.
    /// </summary>
    public bool? NoPumping { get; set; }
    public string? ViewAllTitle { get; set; }
    /// <summary>
    /// Defaults to true. Paging is on unless set to false or null.
    /// </summary>
    public bool? SupportPaging { get; set; } = true;
    /// <summary>
    /// LayoutMode and SelectionMode are non-nullable enums, so they are always present in the JSON.
    /// </summary>
    public DetailsListLayoutMode LayoutMode { get; set; }
    public SelectionMode SelectionMode { get; set; }
    public IEnumerable<Column>? Columns { get; set; }
    /// <summary>
    /// Rows typed as object, so each is serialized by its runtime type.
    /// </summary>
    public IEnumerable<object>? Items { get; set; }
    public string? NoItemsText { get; set; }
}
