using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Abstract base for structural and navigation properties, linking each to its declaring and
/// implementing types.
/// </summary>
public abstract class schemaProperty : namedElement
{
    /// <summary>
    /// Gets or sets the implementingype id.
    /// </summary>
    /// <value>
    /// The implementingype id.
    /// </value>
    [System]
    public string implementingypeId
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the implementing type.
    /// </summary>
    /// <value>
    /// The implementing type.
    /// </value>
    public structuredType implementingType
    {
        // Holds the resolved type object, while the id above holds only its key; the two are set
        // separately.
        get => GetMember<structuredType>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the type of the declaring.
    /// </summary>
    /// <value>
    /// The type of the declaring.
    /// </value>
    [System]
    public string declaringTypeId
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the type of the declaring.
    /// </summary>
    /// <value>
    /// The type of the declaring.
    /// </value>
    public structuredType declaringType
    {
        get => GetMember<structuredType>();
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
    /// Gets or sets the flag indicating this property is collection.
    /// </summary>
    /// <value>
    /// The collection flag.
    /// </value>
    [System]
    public bool collection
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the flag indicating this property is derived.
    /// </summary>
    /// <value>
    /// The derived flag.
    /// </value>
    [System]
    public bool derived
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the defined annotations.
    /// </summary>
    /// <value>
    /// The defined annotations.
    /// </value>
    public schemaAnnotation[] definedAnnotations
    {
        get => GetMember<schemaAnnotation[]>();
        set => this.SetMember(value);
    }

    /// <inheritdoc />
    public override string ToString() =>
            $"{name} Type: {type} Id: {id}";
}
