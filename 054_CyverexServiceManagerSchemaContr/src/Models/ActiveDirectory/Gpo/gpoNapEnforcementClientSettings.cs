/*
 * Lists the NAP enforcement clients as six nullable policyState members, one per client, on a
 * policy setting whose constructor tags the object type. Null means that client's state was not
 * supplied. Each member is stored independently, so setting one has no effect on the others. The
 * property names, including their mixed casing and platform suffixes, are used as they stand.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gponapenforcementclientsettings?view=graph-rest-beta">gpoNapEnforcementClientSettings resource type</seealso>
public class gpoNapEnforcementClientSettings : gpoPolicySetting
{
    public gpoNapEnforcementClientSettings()
    {
        this.SetObjectType("microsoft.ad.gpoNapEnforcementClientSettings");
    }

    public policyState? DHCPQuarantineEnforcementClient
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    public policyState? remoteAccessEnforcementClientVista
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    public policyState? IPsecRelyingParty
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    public policyState? wirelessEAPOLEnforcementClientWindowsXP
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    public policyState? RDGatewayQuarantineEnforcementClient
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }

    public policyState? EAPQuarantineEnforcementClient
    {
        get => GetMember<policyState?>();
        set => SetMember(value);
    }
}
