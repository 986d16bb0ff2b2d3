using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// One operation parameter with its name, type name and optional flag.
/// </summary>
public class schemaOperationParameter : GraphObject
{
    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>
    /// The name.
    /// </value>
    [System]
    public string name
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the type.
    /// </summary>
    /// <value>
    /// The type.
    /// </value>
    [System]
    public string type
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the optional.
    /// </summary>
    /// <value>
    /// The optional.
    /// </value>
    [System]
    public bool optional
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }
}
