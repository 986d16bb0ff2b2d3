namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Annotation for a structural property, adding whether the property accepts open values.
/// </summary>
public class propertyAnnotation : schemaAnnotation
{
    /// <summary>
    /// Gets or sets the flag indicating whether the property is open.
    /// </summary>
    /// <value>
    /// The open flag.
    /// </value>
    public bool isOpen
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }
}
