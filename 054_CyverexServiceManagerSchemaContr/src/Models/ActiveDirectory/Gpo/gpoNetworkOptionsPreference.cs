/*
 * Describes a network connection preference, combining connection details, dialing behaviour,
 * security switches and VPN settings. The constructor sets the schema type name after the base
 * constructor, and every property, including VPNContext, is read through GetMember and written
 * through SetMember. Most switches use preferenceSwitchYesNo, while encryption, settings kind and
 * VPN type each have their own enum. Values are not checked against each other, so incompatible
 * combinations are accepted.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoNetworkOptionsPreference : gpoPreference
{
    public gpoNetworkOptionsPreference()
    {
        // Sets the type name that identifies this model, after gpoPreference construction has
        // finished.
        this.SetObjectType("microsoft.ad.gpoNetworkOptionsPreference");
    }

    /// <summary>
    /// Gets or sets the value that specifies whether the settings for a VPN connection are intended for a user or computer context..
    /// </summary>
    public preferenceVPNContext? VPNContext { get => GetMember<preferenceVPNContext?>(); set => SetMember(value); }
    /// <summary>
    /// Address and phone number are free strings with no format check.
    /// </summary>
    public string? ipAddress { get => GetMember<string>(); set => SetMember(value); }
    public string? phoneNumber { get => GetMember<string>(); set => SetMember(value); }
    public preferenceSwitchYesNo? useDNS { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? useIPv6 { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public string? dialAnotherConnectionFirst { get => GetMember<string>(); set => SetMember(value); }
    public preferenceSwitchYesNo? showNotificationIcon { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? showProgress { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? promptPassword { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? includeLogonDomain { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    /// <summary>
    /// redialAttempts is an int, but redialDelay and idleTime below are strings, so callers must
    /// supply them as text rather than numbers.
    /// </summary>
    public int? redialAttempts { get => GetMember<int?>(); set => SetMember(value); }
    public string? redialDelay { get => GetMember<string>(); set => SetMember(value); }
    public string? idleTime { get => GetMember<string>(); set => SetMember(value); }
    public preferenceSwitchYesNo? reconnect { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? securePassword { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? secureData { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceEncryptionType? encryptionType { get => GetMember<preferenceEncryptionType?>(); set => SetMember(value); }
    /// <summary>
    /// The authentication switches from eap through msChapV2 are independent yes/no members;
    /// enabling one does not clear the others.
    /// </summary>
    public preferenceSwitchYesNo? eap { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? pap { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? spap { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? chap { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? msChap { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? oldMsChap { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? msChapV2 { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    /// <summary>
    /// securitySettings uses preferenceSettingsKind, which is distinct from the yes/no type used by
    /// the individual protocol switches above.
    /// </summary>
    public preferenceSettingsKind? securitySettings { get => GetMember<preferenceSettingsKind?>(); set => SetMember(value); }
    /// <summary>
    /// VPNType is independent of VPNContext; both can be set or left null separately.
    /// </summary>
    public preferenceVPNType? VPNType { get => GetMember<preferenceVPNType?>(); set => SetMember(value); }
}
