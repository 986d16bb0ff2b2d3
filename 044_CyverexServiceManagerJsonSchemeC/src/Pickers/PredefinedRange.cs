namespace Cyverex.ServiceManager.JsonScheme.Contracts.Pickers;

/// <summary>
/// This type has two string value Name and Value.
/// You can choose one of its Natural language.
/// </summary>
public class PredefinedRange
{
    /// <summary>
    /// In UI this Field shows in ButtonBox of PredefinedRanges of DateTimeRangeWidget.
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// In UI this Field shows in Starting textbox of PredefinedRanges of DateTimeRangeWidget.
    /// </summary>
    public string? Value { get; set; }
}
