/*
 * Converts a group-policy NAP input object into the six enforcement-client states of a
 * gpoNapEnforcementClientSettings. Every client starts as Disabled, and then each
 * EnforcementClient entry read from the input overwrites one client's state. An entry is matched
 * to a client by the start of its friendly name. If the name matches no known client, its position
 * in the list decides instead.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// Nap enforcement settings converter.
/// </summary>
internal class NapEnforcementConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Names put in place of an empty or "qagent.dll" FriendlyName, picked by entry position, in
    /// the same order as the switch cases 0 to 5.
    /// </summary>
    private readonly string[] friendlyNames = new[]
    {
        "DHCP Quarantine Enforcement Client",
        "Remote access enforcement client for Windows XP and Windows Vista",
        "IPsec Relying Party",
        "Wireless EAPOL enforcement client for Windows XP",
        "RD Gateway Quarantine Enforcement Client",
        "EAP Quarantine Enforcement Client"
    };

    /// <summary>
    /// The name start that recognises each client, in the same order as friendlyNames.
    /// </summary>
    private readonly string[] friendlyNamePrefixes = new[]
    {
        "DHCP Quarantine",
        "Remote access",
        "IPsec Relying",
        "Wireless EAPOL",
        "RD Gateway",
        "EAP Quarantine"
    };

    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        // All six clients default to Disabled, so a client with no matching entry stays Disabled
        // rather than NotConfigured.
        var result = new gpoNapEnforcementClientSettings()
        {
            name = "Enforcement Clients",
            path = string.Join("/", context.Path, ResPath.NapClientPolicies),
            DHCPQuarantineEnforcementClient = policyState.Disabled,
            remoteAccessEnforcementClientVista = policyState.Disabled,
            IPsecRelyingParty = policyState.Disabled,
            wirelessEAPOLEnforcementClientWindowsXP = policyState.Disabled,
            RDGatewayQuarantineEnforcementClient = policyState.Disabled,
            EAPQuarantineEnforcementClient = policyState.Disabled
        };
        var i = 0;

        foreach (var enforcementClient in
            Get<IEnumerable<object>>(input, "EnforcementClient"))
        {
            var fname =
                Get<string>(enforcementClient, "FriendlyName");

            // For example, a third entry (i = 2) with an empty name becomes "IPsec Relying Party"
            // and then matches prefix 2. From the seventh entry on, the name becomes "", which
            // matches no prefix.
            if (string.IsNullOrEmpty(fname) || fname == "qagent.dll")
            {
                fname = i < friendlyNames.Length ?
                    friendlyNames[i] : "";
            }

            bool? enabled =
                Get<bool?>(enforcementClient, "Enabled");

            bool enabledSpecified =
                Get<bool>(enforcementClient, "EnabledSpecified");

            // Enabled counts only when EnabledSpecified is true and Enabled has a value; otherwise
            // the client is NotConfigured.
            var state = enabledSpecified && enabled.HasValue ?
                (enabled == true ? policyState.Enabled :
                policyState.Disabled) : policyState.NotConfigured;

            // A recognised name decides the client; the index only decides when the name matches
            // none of the known clients.
            var client = Array.FindIndex(friendlyNamePrefixes, prefix => fname.StartsWith(prefix));
            if (client < 0)
            {
                // When falling back to position, an unrecognised entry at index 6 or later hits no
                // case and changes nothing.
                client = i;
            }

            switch (client)
            {
                case 0:
                    result.DHCPQuarantineEnforcementClient = state;
                    break;
                case 1:
                    result.remoteAccessEnforcementClientVista = state;
                    break;
                case 2:
                    result.IPsecRelyingParty = state;
                    break;
                case 3:
                    result.wirelessEAPOLEnforcementClientWindowsXP = state;
                    break;
                case 4:
                    result.RDGatewayQuarantineEnforcementClient = state;
                    break;
                case 5:
                    result.EAPQuarantineEnforcementClient = state;
                    break;
            }

            // The counter advances for every entry, including ignored ones, so position always
            // follows input order.
            i++;
        }

        return result;
    }
}
