using Cyverex.ServiceManager.Schema.Contracts.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Base for annotations attached to schema targets, with insert and update timestamps generated on
/// write.
/// </summary>
public class schemaAnnotation : entity
{
    public schemaAnnotation()
    {
    }

    /// <summary>
    /// Gets or sets the created date time.
    /// </summary>
    /// <value>
    /// The created date time.
    /// </value>
    [System]
    [Required]
    [DefaultSet]
    [Generated(Option = GeneratedOption.Insert)]
    [DisplayName("Created date")]
    public DateTime createdDateTime
    {
        get => GetMember<DateTime>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the last modified date time.
    /// </summary>
    /// <value>
    /// The last modified date time.
    /// </value>
    [System]
    [Required]
    [DefaultSet]
    [Generated(Option = GeneratedOption.Insert | GeneratedOption.Update)]
    [DisplayName("Modified date")]
    public DateTime lastModifiedDateTime
    {
        get => GetMember<DateTime>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the target.
    /// </summary>
    /// <value>
    /// The target.
    /// </value>
    public string target
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the target id.
    /// </summary>
    /// <value>
    /// The target id.
    /// </value>
    [System]
    public string targetId
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the target type id.
    /// </summary>
    /// <value>
    /// The target type id.
    /// </value>
    [System]
    public string targetTypeId
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the qualifier.
    /// </summary>
    /// <value>
    /// The qualifier.
    /// </value>
    public string qualifier
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the priority.
    /// </summary>
    /// <value>
    /// The priority.
    /// </value>
    public int priority
    {
        get => GetMember<int>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the source.
    /// </summary>
    /// <value>
    /// The source.
    /// </value>
    public string source
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the flag indicating custom annotation.
    /// </summary>
    /// <value>
    /// The custom flag.
    /// </value>
    [System]
    public bool custom
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the flag indicating effective annotation.
    /// </summary>
    /// <value>
    /// The effective flag.
    /// </value>
    [System]
    public bool effective
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <inheritdoc />
    public override string ToString() => $"Target: {target} Source: {source} Priority: {priority}";
}
