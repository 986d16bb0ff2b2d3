namespace Cyverex.ServiceManager.Schema.Contracts.Models;

using System;

/// <summary>
/// Represents an entity that can be stored.
/// </summary>
public class persistentEntity : entity
{
    /// <summary>
    /// Gets or sets the day and time that the relationship was created.
    /// </summary>
    [Attributes.System]
    [Attributes.Required]
    [Attributes.DefaultSet]
    [Attributes.Generated(Option = Attributes.GeneratedOption.Insert)]
    [Attributes.DisplayName("Created date")]
    public DateTime createdDateTime
    {
        get => GetMember<DateTime>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the day and time that the relationship was last modified.
    /// </summary>
    [Attributes.System]
    [Attributes.Required]
    [Attributes.DefaultSet]
    [Attributes.Generated(Option = Attributes.GeneratedOption.Insert | Attributes.GeneratedOption.Update)]
    [Attributes.DisplayName("Modified date")]
    public DateTime lastModifiedDateTime
    {
        // Written on insert and update, so it is never earlier than createdDateTime for the same
        // record.
        get => GetMember<DateTime>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the object categories.
    /// </summary>
    public objectCategory[] categories
    {
        // Categories and userCategories are kept as separate arrays; only userCategories carries
        // the Categories display name.
        get => GetMember<objectCategory[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the object categories.
    /// </summary>
    [Attributes.DisplayName("Categories")]
    public objectCategory[] userCategories
    {
        get => GetMember<objectCategory[]>();
        set => SetMember(value);
    }
}
