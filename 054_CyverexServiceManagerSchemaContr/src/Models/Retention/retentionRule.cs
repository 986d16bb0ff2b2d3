using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Retention;

/// <summary>
/// Retention rule binding a path and optional filter to a policy and the action taken on records it
/// selects.
/// </summary>
public class retentionRule : templateDirectoryObject
{
    /// <summary>
    /// Gets or sets the path.
    /// </summary>
    /// <value>
    /// The path.
    /// </value>
    [Required]
    [DefaultSet]
    [DisplayName("Path")]
    public string path
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the filter.
    /// </summary>
    /// <value>
    /// The filter.
    /// </value>
    [DefaultSet]
    [DisplayName("Filter")]
    public string filter
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the retention policy.
    /// </summary>
    /// <value>
    /// The retention policy.
    /// </value>
    [DefaultSet]
    [DisplayName("Retention Policy")]
    [Required]
    public retentionPolicy retentionPolicy
    {
        // Holds any subclass; its objectType member tells which one.
        get => GetMember<retentionPolicy>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the retention policy action.
    /// </summary>
    /// <value>
    /// The retention policy action.
    /// </value>
    [Required]
    [DefaultSet]
    public retentionAction action
    {
        get => this.GetMember<retentionAction>();
        set => this.SetMember(value);
    }
}
