using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Utilities;

/// <summary>
/// This type is for typing any text value.
/// </summary>
public class Text : FormattableFormField
{
    /// <summary>
    /// Input Text in this field must be string.
    /// </summary>
    public object? Value { get; set; }
    /// <summary>
    /// It means that there is no space between each letter.
    /// </summary>
    public bool? Nowrap { get; set; }
    /// <summary>
    /// Defaults to true. Every Text is block unless a builder sets false.
    /// </summary>
    public bool Block { get; set; } = true;
}
