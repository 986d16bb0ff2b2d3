/*
 * Describes a LAN policy as a policy setting with a description, two nullable policyState
 * switches, a block period and a profile list.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpolanpolicy?view=graph-rest-beta">gpoLanPolicy resource type</seealso>
public class gpoLanPolicy : gpoPolicySetting
{
    public gpoLanPolicy()
    {
        this.SetObjectType("microsoft.ad.gpoLanPolicy");
    }

    public string description
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public policyState? enableAutoConfig
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    public policyState? enableExplicitCreds
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    /// <summary>
    /// blockPeriod is a string, so no duration format is checked here.
    /// </summary>
    public string blockPeriod
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// profileList is a single string rather than an array, and this class does not split it into
    /// profiles.
    /// </summary>
    public string profileList
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
