using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Base for schema items that carry a name and a source, both stored by member name.
/// </summary>
public class namedElement : entity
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
    /// Gets or sets the source.
    /// </summary>
    /// <value>
    /// The source.
    /// </value>
    [System]
    public string source
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }
}
