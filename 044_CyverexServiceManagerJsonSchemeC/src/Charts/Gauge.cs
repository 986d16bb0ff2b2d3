using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Charts;

/// <summary>
/// This Type of Chart looks like Speedometer.
/// </summary>
public class Gauge : ChartBase
{
    /// <summary>
    /// DataKeys and ValueKey are [Required]. Arrays may still be empty.
    /// </summary>
    [Required]
    public string[] DataKeys { get; set; } = default!;
    /// <summary>
    /// Key of the value the gauge shows.
    /// </summary>
    [Required]
    public string ValueKey { get; set; } = default!;
}
