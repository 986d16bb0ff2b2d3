using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// By this type you can see a simple list. For example;
/// ObservationSummary, NewSightings, NewObservationsByCategories, etc.
/// </summary>
public class BasicList : UIItem
{
    /// <summary>
    /// Url and PropertyPath locate the array to list, as in DatasetWidget.
    /// </summary>
    public string? Url { get; set; }
    public string? PropertyPath { get; set; }
    /// <summary>
    /// Template rendered once per list entry.
    /// </summary>
    public UIItem? ItemTemplate { get; set; }
    /// <summary>
    /// NoItemsTemplate and NoItemsMessage describe the empty state.
    /// </summary>
    public UIItem? NoItemsTemplate { get; set; }
    public string? NoItemsMessage { get; set; }
    /// <summary>
    /// MoreItemsText and MoreAction describe the link to the full list.
    /// </summary>
    public string? MoreItemsText { get; set; }
    public string? MoreAction { get; set; }
    public string? NotificationSource { get; set; }
    /// <summary>
    /// Any Scheme may serve as the footer, including one with its own items and layout.
    /// </summary>
    public Scheme? Footer { get; set; }
}
