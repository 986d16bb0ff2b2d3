/*
 * Converts one connection security rule object into a gpoConnectionSecurityRule for the policy
 * schema, reading each property by name through the base class's Get helpers. The action value
 * drives two things: a localized authentication-mode label from the resource assembly, and whether
 * the authentication and data protection sets are read at all. Interface types and profiles fall
 * back to a single All entry when they are absent or empty, and ports and tunnel endpoints fall
 * back to Any. The rule's raw text is also emitted as one string registry setting keyed by the
 * rule id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class ConnectionSecurityRuleConverter : GpoSettingConverterBase
{
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        const string ConSecKeyPath = "Software\\Policies\\Microsoft\\WindowsFirewall\\ConSecRules";
        // Matches case-insensitively; any value that is not an interfaceType name, including null,
        // maps to All instead of being dropped, so the element count is kept.
        interfaceType ToIFType(object item) => Enum.TryParse($"{item}", true, out interfaceType result)
            ? result
            : interfaceType.All;

        var resourceUtils = new ReflectionUtils(context.ResourseAssembly);
        var actionType = Get<object>(input, "Action");
        // The resource key is built from the action's text form, so a null action looks up the key
        // that ends in Action.
        var authenticationMode = resourceUtils.GetResourceString($"Settings.Windows.Security.WindowsFirewall.Rule.Action{actionType}");

        var interfaceTypes =
            (Get<object>(input, "IFType") as System.Collections.IEnumerable)?.OfType<object>().
            Select(ToIFType).ToArray();

        if (interfaceTypes == null || interfaceTypes.Length == 0)
        {
            interfaceTypes = new[] { interfaceType.All };
        }

        // Unlike interface types, this parse is case-sensitive; unparseable or null entries become
        // All.
        var profiles =
            (Get<object>(input, "Profile") as System.Collections.IEnumerable)? // Get collection.
            .OfType<object>().Select(a => Enum.TryParse(a?.ToString(), out firewallProfile result) ? result : firewallProfile.All).ToArray();

        if (profiles == null || profiles.Length == 0)
        {
            profiles = new[] { firewallProfile.All };
        }

        string? firstAuthentication = null;
        string? secondAuthentication = null;
        string? dataProtection = null;
        // Unboxes the raw action; a missing action gives null, which is not DoNotSecure, so the
        // sets below are still read.
        var action = (connectionSecurityRuleAction?)actionType;

        // Authentication and data protection sets are only read for actions other than
        // DoNotSecure (the bypass rule); for DoNotSecure all three stay null.
        if (action != connectionSecurityRuleAction.DoNotSecure)
        {
            firstAuthentication = Get<string>(input, "Auth1Set", null);
            secondAuthentication = Get<string>(input, "Auth2Set", null);
            dataProtection = Get<string>(input, "Crypto2Set", null);

            // Each set is compared, ignoring case, against its own fixed identifier and replaced
            // with the label Default when it matches; other values pass through unchanged.
            if (firstAuthentication != null &&
                string.Compare(firstAuthentication, "{E5A5D32A-4BCE-4E4D-B07F-4AB1BA7E5FE3}", StringComparison.OrdinalIgnoreCase) ==
                0)
            {
                firstAuthentication = "Default";
            }

            if (secondAuthentication != null &&
                string.Compare(secondAuthentication, "{E5A5D32A-4BCE-4E4D-B07F-4AB1BA7E5FE4}", StringComparison.OrdinalIgnoreCase) ==
                0)
            {
                secondAuthentication = "Default";
            }

            if (dataProtection != null && string.Compare(dataProtection, "{E5A5D32A-4BCE-4E4D-B07F-4AB1BA7E5FE2}", StringComparison.OrdinalIgnoreCase) ==
                0)
            {
                dataProtection = "Default";
            }
        }

        var id = Get<string>(input, "Id", null);
        var rawRuleText = Get<string>(input, "RawRuleText", null);
        // A single string value under the ConSecRules key, named by the rule id and holding the
        // raw rule text.
        var registrySettings = new[]
        {
            MakeRegistrySetting(ConSecKeyPath, id, rawRuleText, regType.String, context.GPOScope)
        };

        // Active is only reported when ActiveSpecified is true; otherwise it stays null even if
        // Active holds a value.
        var res = new gpoConnectionSecurityRule
        {
            name = Get<string>(input, "Name"),
            description = Get<string>(input, "Desc"),
            authenticationMode = authenticationMode,
            action = action,
            interfaces = Get<ICollection<string>>(input, "IF")?.ToArray(),
            interfaceTypes = interfaceTypes,
            profiles = profiles,
            endpoint1 = FirewallRuleConverter.GetConcat(input, "EP1_4", "EP1_6"),
            endpoint2 = FirewallRuleConverter.GetConcat(input, "EP2_4", "EP2_6"),
            endpoint1Port = GetCollection(input, "EP1Port", "Any"),
            endpoint2Port = GetCollection(input, "EP2Port", "Any"),
            firstAuthentication = firstAuthentication,
            secondAuthentication = secondAuthentication,
            dataProtection = dataProtection,
            protocol = Get<string>(input, "Protocol") ?? "Any",
            tunnelEndPoint1 = Concat(Get<string>(input, "LTunnel4"), Get<string>(input, "LTunnel6")),
            tunnelEndPoint2 = Concat(Get<string>(input, "RTunnel4"), Get<string>(input, "RTunnel6")),
            embedCtxt = Get<string>(input, "EmbedCtxt"),
            platform = Get<ICollection<string>>(input, "Platform")?.ToArray(),
            active = Get<bool>(input, "ActiveSpecified") ? Get<bool?>(input, "Active") : null,
            id = id,
            registrySettings = registrySettings,
            path = string.Join("/", context.Path, ResPath.FirewallPoliciesConSec)
        };

        return res;
    }

    /// <summary>
    /// A missing property gives null, which is returned as is; only an empty collection is replaced
    /// by a one-element array of the default, so an empty EP1Port yields Any.
    /// </summary>
    public static string[] GetCollection(object input, string name, string defaultValue)
    {
        var items = Get<ICollection<string>>(input, name)?.ToArray();

        if (items?.Length == 0)
        {
            return new[] { defaultValue };
        }

        return items;
    }

    public static string Concat(params string[] strings)
    {
        var result = string.Join(", ", strings.Where(a => !string.IsNullOrEmpty(a)));
        return result.Length > 0 ? result : "Any";
    }
}
