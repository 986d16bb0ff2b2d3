using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Counters;

/// <summary>
/// Counter for making number of objects.
/// </summary>
public class Counter : UIItem
{
    /// <summary>
    /// Name of what you want to count.
    /// </summary>
    public string? Label { get; set; }
    /// <summary>
    /// Amount of objects.
    /// </summary>
    public int? Data { get; set; }
    /// <summary>
    /// Color of Lable Field
    /// </summary>
    public string? LabelColor { get; set; }
    /// <summary>
    /// Color of Data Field
    /// </summary>
    public string? DataColor { get; set; }
    /// <summary>
    /// Null means no indicator bar is shown.
    /// </summary>
    public LinearIndicator? LinearIndicator { get; set; }
}
