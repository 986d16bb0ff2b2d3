/*
 * Holds NAP tracing configuration: whether tracing is on, as a nullable policyState, and its
 * level, as a nullable tracingLevel. The two are stored separately, so a level may be set while
 * the status is null.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gponaptracingsettings?view=graph-rest-beta">gpoNapTracingSettings resource type</seealso>
public class gpoNapTracingSettings : gpoPolicySetting
{
    public gpoNapTracingSettings()
    {
        this.SetObjectType("microsoft.ad.gpoNapTracingSettings");
    }

    public policyState? tracingStatus
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    public tracingLevel? tracingLevel
    {
        get => GetMember<tracingLevel?>();
        set => SetMember(value);
    }
}
