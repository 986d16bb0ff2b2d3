namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// Options for rendering the values of a column.
/// </summary>
public class ColumnRenderOptions
{
    /// <summary>
    /// Per-column render options. Formatter here is a string, while FormattableFormField uses the
    /// Formatters type.
    /// </summary>
    public bool? MultilineString { get; set; }
    public string? SwitchProperty { get; set; }
    /// <summary>
    /// Formatter name resolved by the front end.
    /// </summary>
    public string? Formatter { get; set; }
    /// <summary>
    /// Text shown in place of a null value.
    /// </summary>
    public string? NullValueDecorator { get; set; }
}
