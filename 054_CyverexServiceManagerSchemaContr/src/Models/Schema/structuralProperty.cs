using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Value-holding property with an optional default kept as a string.
/// </summary>
public class structuralProperty : schemaProperty
{
    /// <summary>
    /// Gets or sets the default value.
    /// </summary>
    /// <value>
    /// The default value.
    /// </value>
    [System]
    public string defaultValue
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the effective annotations.
    /// </summary>
    /// <value>
    /// The effective annotations.
    /// </value>
    public propertyEffectiveAnnotation effectiveAnnotations
    {
        get => this.GetMember<propertyEffectiveAnnotation>();
        set => this.SetMember(value);
    }
}
