/*
 * Holds the firewall-wide settings as a policy setting whose constructor calls SetObjectType.
 * Every member is nullable, so null means not configured rather than some default. The two
 * stateful flags are booleans, the IPsec, preshared-key encoding and CRL options are enums,
 * SAIdleTime is an integer and policyVersion is a string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpofirewallglobalsettings?view=graph-rest-beta">gpoFirewallGlobalSettings resource type</seealso>
public class gpoFirewallGlobalSettings : gpoPolicySetting
{
    public gpoFirewallGlobalSettings()
    {
        this.SetObjectType("microsoft.ad.gpoFirewallGlobalSettings");
    }

    public string policyVersion
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public bool? disableStatefulFTP
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }

    public bool? disableStatefulPPTP
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }

    public IPSecExempt? IPSecExempt
    {
        get => GetMember<IPSecExempt?>();
        set => SetMember(value);
    }

    public IPSecThroughNAT? IPSecThroughNAT
    {
        get => GetMember<IPSecThroughNAT?>();
        set => SetMember(value);
    }

    public presharedKeyEncoding? presharedKeyEncoding
    {
        get => GetMember<presharedKeyEncoding?>();
        set => SetMember(value);
    }

    /// <summary>
    /// SAIdleTime is a plain nullable int, and this class applies no range or unit check to it.
    /// </summary>
    public int? SAIdleTime
    {
        get => GetMember<int?>();
        set => SetMember(value);
    }

    public strongCRLCheck? strongCRLCheck
    {
        get => GetMember<strongCRLCheck?>();
        set => SetMember(value);
    }
}
