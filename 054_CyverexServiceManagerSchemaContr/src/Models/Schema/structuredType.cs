using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Schema type with its inheritance links, properties, operations and annotations.
/// </summary>
public class structuredType : schemaElement
{
    public structuredType()
    {
    }

    /// <summary>
    /// Gets or sets the base type id.
    /// </summary>
    /// <value>
    /// The base type id.
    /// </value>
    [System]
    public string baseTypeId
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the base type.
    /// </summary>
    /// <value>
    /// The base type.
    /// </value>
    public structuredType baseType
    {
        get => GetMember<structuredType>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the base type name.
    /// </summary>
    /// <value>
    /// The base type name.
    /// </value>
    [System]
    [Computed]
    public string baseTypeName
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the derived types.
    /// </summary>
    /// <value>
    /// The derived types.
    /// </value>
    public structuredType[] derivedTypes
    {
        get => GetMember<structuredType[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the transitive base types.
    /// </summary>
    /// <value>
    /// The transitive base types.
    /// </value>
    public structuredType[] transitiveBaseTypes
    {
        get => GetMember<structuredType[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the transitive derived types.
    /// </summary>
    /// <value>
    /// The transitive derived types.
    /// </value>
    public structuredType[] transitiveDerivedTypes
    {
        get => GetMember<structuredType[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    /// <value>
    /// The display name.
    /// </value>
    [Computed]
    public string displayName
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the flag indicating wether this type is open.
    /// </summary>
    /// <value>
    /// The open.
    /// </value>
    [System]
    public bool isOpen
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether this type is abstract.
    /// </summary>
    /// <value>
    /// <c>true</c> if this type is abstract; otherwise, <c>false</c>.
    /// </value>
    [System]
    public bool isAbstract
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether this type is an entity.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is entity; otherwise, <c>false</c>.
    /// </value>
    [System]
    public bool isEntity
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the declared structural properties.
    /// </summary>
    /// <value>
    /// The declared structural properties.
    /// </value>
    public structuralProperty[] declaredStructuralProperties
    {
        get => GetMember<structuralProperty[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the declared navigation properties.
    /// </summary>
    /// <value>
    /// The declared navigation properties.
    /// </value>
    public navigationProperty[] declaredNavigationProperties
    {
        get => GetMember<navigationProperty[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the structural properties.
    /// </summary>
    /// <value>
    /// The structural properties.
    /// </value>
    [Computed]
    public structuralProperty[] structuralProperties
    {
        get => GetMember<structuralProperty[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the navigation properties.
    /// </summary>
    /// <value>
    /// The navigation properties.
    /// </value>
    [Computed]
    public navigationProperty[] navigationProperties
    {
        get => GetMember<navigationProperty[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the operations.
    /// </summary>
    /// <value>
    /// The operations.
    /// </value>
    [Computed]
    public schemaOperation[] operations
    {
        get => GetMember<schemaOperation[]>();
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

    /// <summary>
    /// Gets or sets the type effective annotations.
    /// </summary>
    /// <value>
    /// The type effective annotations.
    /// </value>
    public typeEffectiveAnnotation[] typeEffectiveAnnotations
    {
        get => GetMember<typeEffectiveAnnotation[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the property effective annotations.
    /// </summary>
    /// <value>
    /// The property effective annotations.
    /// </value>
    public propertyEffectiveAnnotation[] propertyEffectiveAnnotations
    {
        get => GetMember<propertyEffectiveAnnotation[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the navigation effective annotations.
    /// </summary>
    /// <value>
    /// The navigation effective annotations.
    /// </value>
    public navigationPropertyEffectiveAnnotation[] navigationEffectiveAnnotations
    {
        get => GetMember<navigationPropertyEffectiveAnnotation[]>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the operation effective annotations.
    /// </summary>
    /// <value>
    /// The operation effective annotations.
    /// </value>
    public operationEffectiveAnnotation[] operationEffectiveAnnotations
    {
        get => GetMember<operationEffectiveAnnotation[]>();
        set => this.SetMember(value);
    }

    /// <inheritdoc />
    public override string ToString() =>
            $"{@namespace}.{name} Entity: {isEntity} Abstract: {isAbstract} Id: {id}";
}
