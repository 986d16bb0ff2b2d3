using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;

/// <summary>
/// this widget is to show any arbitrary dataset without any
/// chart display. For example; ProtectedObjects, TopOrganizations, TopUsers
/// </summary>
public class DatasetWidget : Widget
{
    /// <summary>
    /// Url is [Required], so a validated instance must set it before it is sent to the front end.
    /// </summary>
    public DatasetWidget(ISchemeRequestContext context) : base(context)
    {

    }

    /// <summary>
    /// service path of dataset
    /// </summary>
    [Required]
    public string Url { get; set; } = default!;
    /// <summary>
    /// Path of array in Url
    /// </summary>
    public string? PropertyPath { get; set; }
    /// <summary>
    /// If Items is Empty than this fiels will show.
    /// </summary>
    public string? NoItemsMessage { get; set; }

    /// <summary>
    /// if Items is Empty than this template will show.
    /// </summary>
    public UIItem? NoItemsTemplate { get; set; }
}
