namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Defines a relation.
/// </summary>
public class navigationDescriptor : GraphObject
{
    /// <summary>
    /// Gets or sets the relation name or API path.
    /// </summary>
    public string name
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string displayName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the placement order of navigation in the navigation list.
    /// </summary>
    public long navigationOrder
    {
        // The property is long but the member is read as int, so values set beyond the int range
        // do not round-trip through this getter.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets whether to hide the navigation and display only its content.
    /// </summary>
    public bool navigationHideContainer
    {
        // When true, only the content is shown and the navigation item itself is hidden.
        get => GetMember<bool>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the placement order of the expanded object.
    /// </summary>
    public long expandOrder
    {
        // Same int read as navigationOrder; keep the getter type in step with the property type.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the identity type.
    /// </summary>
    public string objectType
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
