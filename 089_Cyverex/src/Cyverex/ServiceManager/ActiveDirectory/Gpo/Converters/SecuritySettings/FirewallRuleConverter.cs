using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using MsGpo.Reporting.Extensions.WindowsFirewall;
using System.Collections;
using Format = Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.Core.gpoString;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Represents a converter for firewall rules in Group Policy Objects (GPO).
/// </summary>
internal class FirewallRuleConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Represents the constant value for "All programs and services".
    /// </summary>
    internal const string AllProgramAndServices = "All programs and services";

    /// <summary>
    /// Represents the constant value for "Any service".
    /// </summary>
    internal const string AnyService = "Any service";

    /// <summary>
    /// Represents the constant value for "Any".
    /// </summary>
    internal const string Any = "Any";

    private const string FirewallKeyPath = @"Software\Policies\Microsoft\WindowsFirewall\FirewallRules";

    /// <summary>
    /// Converts the policy setting input to a gpoPolicySetting object.
    /// </summary>
    /// <param name="input">The policy setting input.</param>
    /// <returns>The converted gpoPolicySetting object.</returns>
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        /// <summary>
        /// Converts the given string to an interface type value.
        /// </summary>
        /// <param name="item">The string to convert.</param>
        /// <returns>The corresponding interface type value.</returns>
        interfaceType ToIFType(object item)
        {
            // Names are matched ignoring case; any value that does not parse as an interface type
            // becomes All, as for connection security rules.
            if (!Enum.TryParse<interfaceType>($"{item}", true, out var rst))
            {
                return interfaceType.All;
            }

            return rst;
        }

        /// <summary>
        /// Converts the given object to its corresponding firewall profile.
        /// </summary>
        /// <param name="do">The object to convert.</param>
        /// <returns>The firewall profile corresponding to the object.</returns>
        firewallProfile ToFirewallProfile(object @do)
        {
            // Null or unparseable profile entries become "all", while a missing or empty list
            // becomes "any" further down.
            if (@do == null || !Enum.TryParse<firewallProfile>(@do.ToString(), out var rst))
            {
                return Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.firewallProfile.All;
            }

            return rst;
        }

        interfaceType[]? interfaceTypes = (Get<object>(input, "IFType") as IEnumerable)
           ?.OfType<object>()
           .Select(ToIFType)
           .ToArray();

        // An absent or empty interface type list means the rule covers all interface types.
        if (interfaceTypes == null || interfaceTypes.Length == 0)
        {
            interfaceTypes = new[] { interfaceType.All };
        }

        firewallProfile[]? firewallProfile = (Get<object>(input, "Profile") as IEnumerable)
                ?.OfType<object>()
                .Select(ToFirewallProfile)
                .ToArray();

        if (firewallProfile == null || !firewallProfile.Any())
        {
            firewallProfile = new firewallProfile[] { Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.firewallProfile.Any };
        }

        var svcName = Get<string>(input, "Svc") ?? AllProgramAndServices;
        
        // A service value of "*" is shown as "Any service"; an absent one means all programs and
        // services.
        if(svcName == "*")
        {
            svcName = AnyService;
        }

        // Empty or missing port lists are reported as the single entry "Any", matching the address
        // and ICMP fields.
        var lPort = Get<IEnumerable<string>>(input, "LPort")?.ToArray();

        if (lPort == null || lPort.Length == 0)
        {
            lPort = new[] { Any };
        }

        var rPort = Get<IEnumerable<string>>(input, "RPort")?.ToArray();

        if (rPort == null || rPort.Length == 0)
        {
            rPort = new[] { Any };
        }

        // Name, description and group may be indirect resource strings and are resolved to display
        // text here.
        var name = FirewallUtilities.LoadIndirectStringInternal(Get<string>(input, "Name"));
        var desc = FirewallUtilities.LoadIndirectStringInternal(Get<string>(input, "Desc"));
        var embedCtt = FirewallUtilities.LoadIndirectStringInternal(Get<string>(input, "EmbedCtxt"));
        var dir = Get<trafficDirection>(input, "Dir");
        var id = Get<string>(input, "Id");
        var rmt = Get<string>(input, "RawRuleText");

        // Each rule is one REG_SZ value named by the rule id, holding the raw rule text.
        var registrySettings = new[]
        {
           MakeRegistrySetting(FirewallKeyPath, id!, rmt!, regType.String, context.GPOScope)
        };

        gpoFirewallRule rst = new gpoFirewallRule()
        {
            name = name,
            version = Get<string>(input, "Version"),
            description = desc,
            action = Get<firewallRuleAction>(input, "Action"),
            direction = Get<trafficDirection>(input, "Dir"),
            program = Get<string>(input, "App") ?? Any,
            service = svcName,
            interfaces = Get<IEnumerable<string>>(input, "IF")?.ToArray(),
            interfaceTypes = interfaceTypes,
            profile = firewallProfile,
            localScope = GetConcat(input, "LA4", "LA6", new[] { Any })!,
            remoteScope = GetConcat(input, "RA4", "RA6", new[] { Any })!,
            localPort = lPort,
            remotePort = rPort,
            protocol = Get<string>(input, "Protocol") ?? Any,
            ICMPsettings = GetConcat(input, "ICMP4", "ICMP6", new[] { Any })!,
            active = Get<bool?>(input, "Active"),
            looseSourceMapping = Get<bool?>(input, "LSM"),
            allowEdgeTraversal = Get<bool?>(input, "Edge"),
            group = embedCtt,
            platform = Get<IEnumerable<string>>(input, "Platform")?.ToArray(),
            authorizedComputers = Get<string>(input, "RMAuth"),
            authorizedUsers = Get<string>(input, "RUAuth"),
            security = (fwSecurityLevel?)Get<int?>(input, "Security"),
            id = id,
            registrySettings = registrySettings,
            path = string.Join(Format.SlashDelimiter, context.Path, (dir == trafficDirection.In) ? ResPath.FirewallPoliciesIn : ResPath.FirewallPoliciesOut)
        };

        return rst;
    }

    /// <summary>
    /// Concatenates two arrays of strings obtained from input properties.
    /// </summary>
    /// <param name="input">The input object.</param>
    /// <param name="prop1">The first property name.</param>
    /// <param name="prop2">The second property name.</param>
    /// <param name="defaultValue">The default value to return if the concatenated array is empty.</param>
    /// <returns>The concatenated array of strings, or the default value if the array is empty.</returns>
    public static string[] GetConcat(object input, string prop1, string prop2, string[] defaultValue = null)
    {
        // A property whose value is not a string sequence counts as empty instead of failing.
        var col1 = (Get<object>(input, prop1) as IEnumerable<string> ?? Array.Empty<string>());
        var col2 = (Get<object>(input, prop2) as IEnumerable<string> ?? Array.Empty<string>());

        // Returns the given default only when both lists are empty; one non-empty list is returned
        // alone.
        if (col1.Count() == 0 && col2.Count() == 0)
        {
            return defaultValue;
        }

        return Enumerable.Concat(col1, col2).ToArray();
    }
}
