using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

/// <summary>
/// Report bound to one entity type; sets its own tag after the base report does.
/// </summary>
public class entityReport : report
{
    public entityReport()
    {
        this.SetObjectType("cyverex.graph.entityReport");
    }

    /// <summary>
    /// Gets or sets the type of the entity.
    /// </summary>
    /// <value>
    /// The type of the entity.
    /// </value>
    [System]
    [DefaultSet]
    public string entityType
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }
}
