/*
 * Optional color and orientation for the indicator a Counter can show.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Counters;

public class LinearIndicator
{
    public string? Color { get; set; }
    public bool? Horizontal { get; set; }
}
