using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Adds a namespace and a computed full name to a named element.
/// </summary>
public class schemaElement : namedElement
{
    public schemaElement()
    {
    }

    /// <summary>
    /// Gets or sets the namespace.
    /// </summary>
    /// <value>
    /// The namespace.
    /// </value>
    [System]
    public string @namespace
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the full name.
    /// </summary>
    /// <value>
    /// The full name.
    /// </value>
    [Computed]
    public string fullName
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }
}
