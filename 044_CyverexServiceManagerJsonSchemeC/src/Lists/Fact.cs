namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// A name and value pair shown in Facts.
/// </summary>
public class Fact
{
    /// <summary>
    /// Plain name and value strings. A null Value is passed through unchanged.
    /// </summary>
    public string? Name { get; set; }
    public string? Value { get; set; }
}
