using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Simple name and value pair; the value is always held as a string.
/// </summary>
public class propertyValueItem : GraphObject
{
    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>
    /// The name.
    /// </value>
    public string name
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    /// <value>
    /// The value.
    /// </value>
    public string value
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }
}
