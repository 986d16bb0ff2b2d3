using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Charts;

/// <summary>
/// This type is base of all chart types like piechart, gauge, etc.
/// It has common properties.
/// </summary>
public class ChartBase : UIItem
{
    /// <summary>
    /// This is the key of chart name for showing a string in chart.
    /// </summary>
    [Required]
    public string NameKey { get; set; } = default!;
    /// <summary>
    /// if it is true legend show on the chart.
    /// </summary>
    public bool? ShowLegend { get; set; }
    /// <summary>
    /// Determines the piece's color.
    /// </summary>
    public string[]? Colors { get; set; }  
    /// <summary>
    /// Message shown when the chart has no data.
    /// </summary>
    public string? NoItemsMessage { get; set; }
}
