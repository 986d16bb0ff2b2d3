using Cyverex.ServiceManager.JsonScheme.Contracts.Charts;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Counters;

/// <summary>
/// This Type of Counter is for making mark for how many object were found.
/// </summary>
public class CounterSeries : ChartBase
{
    /// <summary>
    /// Value of Number of counter.
    /// </summary>
    public string ValueKey { get; set; } = default!;
    /// <summary>
    /// Data for Coloring the counter.
    /// </summary>
    public string[] DataKeys { get; set; } = default!;
}
