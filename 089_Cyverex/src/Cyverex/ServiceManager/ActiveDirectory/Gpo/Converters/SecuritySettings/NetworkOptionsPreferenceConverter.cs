/*
 * Converts one network or dial-up connection preference from a group policy into a
 * gpoNetworkOptionsPreference record. The base class supplies the raw object along with its parsed
 * properties and attributes, then calls ConvertPreference. The connection settings are read from
 * the Attributes member of those properties. Two private helpers map the text codes for encryption
 * level and VPN strategy to enum values, and GetXmlTag picks the element name from the value's
 * runtime type.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class NetworkOptionsPreferenceConverter : PreferenceCommonConverterBase
{
    public NetworkOptionsPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
        : base(log, jsonSerializer)
    {
    }

    /// <summary>
    /// Files these preferences under the control panel subsection of the preferences path.
    /// </summary>
    public override string SubsectionName => ResPath.PreferencesControlPanel;

    protected override gpoPreference ConvertPreference(
        object input,
        IGpoSettingContext context,
        dynamic actualProperties,
        dynamic attributes
    )
    {
        // Every field below is read from this nested attribute object, not from actualProperties
        // itself; only name has a fallback.
        dynamic x = actualProperties.Attributes;

        // Several fields are read under a different attribute name, so check the key string when a
        // field comes out empty: for example, showNotificationIcon reads "trayIcon" and
        // promptPassword reads "showPassword".
        return new gpoNetworkOptionsPreference
        {
            name = x?.name ?? attributes.name,
            ipAddress = Get<string>(x, "ipAddress"),
            phoneNumber = Get<string>(x, "phoneNumber"),
            VPNContext = Get<preferenceVPNContext?>(x, "user"),
            useDNS = ConvertPrefYesNo(x, "useDNS"),
            useIPv6 = ConvertPrefYesNo(x, "useIPv6"),
            dialAnotherConnectionFirst = Get<string>(x, "dialFirst"),
            showNotificationIcon = ConvertPrefYesNo(x, "trayIcon"),
            showProgress = ConvertPrefYesNo(x, "showProgress"),
            promptPassword = ConvertPrefYesNo(x, "showPassword"),
            includeLogonDomain = ConvertPrefYesNo(x, "showDomain"),
            redialAttempts = Get<int?>(x, "redialCount"),
            redialDelay = Get<string>(x, "redialPause"),
            idleTime = Get<string>(x, "idleDisconnect"),
            reconnect = ConvertPrefYesNo(x, "reconnect"),
            securePassword = ConvertPrefYesNo(x, "securePassword"),
            secureData = ConvertPrefYesNo(x, "secureData"),
            encryptionType = ConvertToEncryptionType(x, "encryptionType"),
            eap = ConvertPrefYesNo(x, "eap"),
            pap = ConvertPrefYesNo(x, "pap"),
            spap = ConvertPrefYesNo(x, "spap"),
            chap = ConvertPrefYesNo(x, "chap"),
            msChap = ConvertPrefYesNo(x, "msChap"),
            oldMsChap = ConvertPrefYesNo(x, "oldMsChap"),
            msChapV2 = ConvertPrefYesNo(x, "msChapV2"),
            securitySettings = Get<preferenceSettingsKind?>(x, "useLogon"),
            VPNType = ConvertToVPNType(x, "vpnStrategy"),
        };
    }

    /// <summary>
    /// Matches the attribute text exactly and case-sensitively; a missing, empty or unrecognised
    /// value yields null rather than a default level, so the record can tell "not set" apart from
    /// None.
    /// </summary>
    private static preferenceEncryptionType? ConvertToEncryptionType(dynamic props, string name)
    {
        string value = Get<string>(props, name) as string;
        switch (value)
        {
            case "ET_None":
                return preferenceEncryptionType.None;
            case "ET_Optional":
                return preferenceEncryptionType.Optional;
            case "ET_Require":
                return preferenceEncryptionType.Required;
            case "ET_RequireMax":
                return preferenceEncryptionType.RequiredMax;
            default:
                return null;
        }
    }

    /// <summary>
    /// Uses the same exact-match rule as the encryption helper: "VS_L2tpOnly" gives L2TPIPSec,
    /// while "vs_l2tponly" or a missing value gives null.
    /// </summary>
    private static preferenceVPNType? ConvertToVPNType(dynamic props, string name)
    {
        string value = Get<string>(props, name) as string;
        switch (value)
        {
            case "VS_Default":
                return preferenceVPNType.Automatic;
            case "VS_PptpOnly":
                return preferenceVPNType.PPTP;
            case "VS_L2tpOnly":
                return preferenceVPNType.L2TPIPSec;
            default:
                return null;
        }
    }

    protected override string GetXmlTag(object value)
    {
        // Matches on the simple type name without its namespace, so a NetworkOptionGPOSetting
        // becomes a VPN element and a DialupOptionGPOSetting becomes a DUN element.
        switch (value.GetType().Name)
        {
            case "NetworkOptionGPOSetting":
                return "VPN";

            case "DialupOptionGPOSetting":
                return "DUN";

            // Any other type uses its own class name as the tag.
            default:
                return value.GetType().Name;
        }
    }
}
