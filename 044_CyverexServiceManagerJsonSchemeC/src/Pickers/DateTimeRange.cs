using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Pickers;

/// <summary>
/// You can fill the time in begin and end via this type.
/// </summary>
public class DateTimeRange : FormField
{
    /// <summary>
    /// You can choose one range from an initialize ranges.
    /// For example; Yesterday, Today, OneHourBefore, etc.
    /// </summary>
    public PredefinedRange[]? PredefinedRanges { get; set; }
    /// <summary>
    /// It is a default of PredefinedRanges from inputed list.
    /// </summary>
    public string? PredefinedRange { get; set; }
    /// <summary>
    /// It is beginning time of PredefinedRange.
    /// </summary>
    public DateTime? Begin { get; set; }
    /// <summary>
    /// It is Ending time of PredefinedRange.
    /// </summary>
    public DateTime? End { get; set; }
}
