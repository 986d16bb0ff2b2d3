using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Schema property that links to another type rather than holding a value.
/// </summary>
public class navigationProperty : schemaProperty
{
    /// <summary>
    /// Gets or sets the contains target.
    /// </summary>
    /// <value>
    /// The contains target.
    /// </value>
    [System]
    public bool containsTarget
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the effective annotations.
    /// </summary>
    /// <value>
    /// The effective annotations.
    /// </value>
    public navigationPropertyEffectiveAnnotation effectiveAnnotations
    {
        // Effective annotations here are a single object, not an array as on the owning type.
        get => this.GetMember<navigationPropertyEffectiveAnnotation>();
        set => this.SetMember(value);
    }
}
