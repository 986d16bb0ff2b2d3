using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Charts;

/// <summary>
/// This type of chart has two axis.
/// so it means that they have axis-y each.
/// 
/// it is similar to Activity in dashboard in UI.
/// </summary>
public class LineChart : ChartBase
{
    /// <summary>
    /// Keys for left axis.
    /// </summary>
    [Required]
    public string[] LeftDataKeys { get; set; } = default!;
    /// <summary>
    /// Keys for right axis.
    /// </summary>
    public string[]? RightDataKeys { get; set; }
    /// <summary>
    /// Only the left axis is mandatory. RightYLabel and RightDataKeys may stay null for a single
    /// axis.
    /// </summary>
    [Required]
    public string LeftYLabel { get; set; } = default!;
    public string? RightYLabel { get; set; }
    /// <summary>
    /// Null leaves the chart type to the client.
    /// </summary>
    public LineChartType? ChartType { get; set; }
}
