namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Represents an identity.
/// </summary>
public class softLink : GraphObject
{
    /// <summary>
    /// Gets or sets the identity identifier.
    /// </summary>
    [Attributes.System]
    [Attributes.Computed]
    [Attributes.DefaultSet]
    [Attributes.LookupKey]
    public string id
    {
        // Computed and a lookup key, so the link is resolved by this id rather than set by
        // clients.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the object name.
    /// </summary>
    [Attributes.System]
    [Attributes.Computed]
    [Attributes.DefaultSet]
    public string objectName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the object path.
    /// </summary>
    [Attributes.System]
    [Attributes.Computed]
    [Attributes.DefaultSet]
    public string objectPath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the object type.
    /// </summary>
    [Attributes.System]
    [Attributes.Computed]
    [Attributes.DefaultSet]
    public string linkType
    {
        // All link fields are Computed, so values sent by callers are not expected to be kept.
        get => GetMember<string>();
        set => SetMember(value);
    }
}
