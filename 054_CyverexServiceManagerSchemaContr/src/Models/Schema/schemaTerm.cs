using Cyverex.ServiceManager.Schema.Contracts.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Annotation term definition, with the targets it applies to and its display metadata.
/// </summary>
public class schemaTerm : schemaElement
{
    /// <summary>
    /// Gets or sets the applies to.
    /// </summary>
    /// <value>
    /// The applies to.
    /// </value>
    public string[] appliesTo
    {
        get => GetMember<string[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the type.
    /// </summary>
    /// <value>
    /// The type.
    /// </value>
    public string type
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    /// <value>
    /// The display name.
    /// </value>
    public string displayName
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the tooltip.
    /// </summary>
    /// <value>
    /// The tooltip.
    /// </value>
    public string tooltip
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the number.
    /// </summary>
    /// <value>
    /// The number.
    /// </value>
    public int number
    {
        get => GetMember<int>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the group.
    /// </summary>
    /// <value>
    /// The group.
    /// </value>
    public string[] group
    {
        get => GetMember<string[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the persona.
    /// </summary>
    /// <value>
    /// The persona.
    /// </value>
    public string[] persona
    {
        get => GetMember<string[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the version.
    /// </summary>
    /// <value>
    /// The version.
    /// </value>
    public string version
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <inheritdoc />
    public override string ToString() =>
            $"{@namespace}.{name} Type: {type} Id: {id}";
}
