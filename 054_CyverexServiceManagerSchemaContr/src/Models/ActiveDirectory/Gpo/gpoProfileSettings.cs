/*
 * Holds one firewall profile's settings as a policy setting: the firewall state, inbound and
 * outbound defaults, several yes/no switches, logging options, disabled interfaces and attached
 * registry settings. Every switch is a nullable enum, so null means not set, distinct from any
 * enum member. The constructor tags the object type before any member is assigned.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoprofilesettings?view=graph-rest-beta">gpoProfileSettings resource type</seealso>
public class gpoProfileSettings : gpoPolicySetting
{
    public gpoProfileSettings()
    {
        this.SetObjectType("microsoft.ad.gpoProfileSettings");
    }

    /// <summary>
    /// This property is typed policySwitchOnOff. The inbound and outbound members use the enum
    /// named firewallState, which shares this property's name.
    /// </summary>
    public policySwitchOnOff? firewallState
    {
        get => GetMember<policySwitchOnOff?>();
        set => SetMember(value);
    }

    public firewallState? inboundConnections
    {
        get => GetMember<firewallState?>();
        set => SetMember(value);
    }

    public firewallState? outboundConnections
    {
        get => GetMember<firewallState?>();
        set => SetMember(value);
    }

    public policySwitchYesNo? applyLocalFirewallRules
    {
        get => GetMember<policySwitchYesNo?>();
        set => SetMember(value);
    }

    public policySwitchYesNo? applyLocalConnectionSecurityRules
    {
        get => GetMember<policySwitchYesNo?>();
        set => SetMember(value);
    }

    public policySwitchYesNo? displayNotifications
    {
        get => GetMember<policySwitchYesNo?>();
        set => SetMember(value);
    }

    public policySwitchYesNo? allowUnicastResponses
    {
        get => GetMember<policySwitchYesNo?>();
        set => SetMember(value);
    }

    public policySwitchYesNo? logDroppedPackets
    {
        get => GetMember<policySwitchYesNo?>();
        set => SetMember(value);
    }

    public policySwitchYesNo? logSuccessfulConnections
    {
        get => GetMember<policySwitchYesNo?>();
        set => SetMember(value);
    }

    /// <summary>
    /// The log path is a plain string and the log size a long?. This class checks neither the path
    /// nor the size range.
    /// </summary>
    public string logFilePath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public long? logFileSize
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }

    public policySwitchYesNo? logIgnoredRules
    {
        get => GetMember<policySwitchYesNo?>();
        set => SetMember(value);
    }

    /// <summary>
    /// disabledInterfaces is a single string, unlike the interfaces array on
    /// gpoConnectionSecurityRule.
    /// </summary>
    public string disabledInterfaces
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Registry settings attached to the profile, held in the same array form as in
    /// gpoKeyRoamingSettings and gpoConnectionSecurityRule.
    /// </summary>
    public gpoRegistrySetting[] registrySettings
    {
        get => GetMember<gpoRegistrySetting[]>();
        set => SetMember(value);
    }
}
