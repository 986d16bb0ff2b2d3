/*
 * Converts one Windows Firewall profile object into gpoProfileSettings that hold display states
 * plus the registry values those states stand for. Each setting is read from the Value of a nested
 * object, and the results are mapped to Yes/No, On/Off or Block/Allow enums, with NotConfigured
 * when the nested object is absent. Registry settings go under a profile key named by
 * context.PropertyName and under its Logging subkey. A setting is added only when it is
 * configured, so the array order follows the order of the Add calls. The display name comes from
 * the profile property name.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class FirewallProfileSettingsConverter : GpoSettingConverterBase
{
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        const string FirewallRoot = "Software\\Policies\\Microsoft\\WindowsFirewall";

        // DoNotAllowExceptions set to true takes priority and gives BlockAll, whatever
        // DefaultInboundAction says.
        var inboundConnection = firewallState.NotConfigured;
        var allowExceptions = ConvertToBool(input, "DoNotAllowExceptions");
        var isDefaultInboudActionEnabled = ConvertToBool(input, "DefaultInboundAction");

        if (allowExceptions.HasValue && allowExceptions == true)
        {
            inboundConnection = firewallState.BlockAll;
        }
        else if (isDefaultInboudActionEnabled != null)
        {
            // true (block) maps to Block and false to Allow; an absent value leaves
            // NotConfigured.
            inboundConnection = isDefaultInboudActionEnabled == true ? firewallState.Block : firewallState.Allow;
        }

        var outboundConnection = firewallState.NotConfigured;
        var isDefaultOutboundActionEnabled = ConvertToBool(input, "DefaultOutboundAction");

        if (isDefaultOutboundActionEnabled != null)
        {
            outboundConnection = isDefaultOutboundActionEnabled == true ? firewallState.Block : firewallState.Allow;
        }

        var firewallStatus = ConvertBooleanToOnOff(input, "EnableFirewall");
        var applyLocalFirewallRules = ConvertBooleanToYesNo(input, "AllowLocalPolicyMerge");
        var applyLocalConnectionSecurityRules = ConvertBooleanToYesNo(input, "AllowLocalIPsecPolicyMerge");
        var displayNotifications = ConvertBooleanToYesNo(input, "DisableNotifications");
        var allowUnicastResponses = ConvertBooleanToYesNo(input, "DisableUnicastResponsesToMulticastBroadcast");

        // DisabledInterfaces and the log file path are read from the nested object's Value, and
        // null means the setting is not configured.
        var disabledInterfaces = Get<string>(Get<object>(input, "DisabledInterfaces"), "Value", null);

        var logDroppedPackets = ConvertBooleanToYesNo(input, "LogDroppedPackets");
        var logSuccessfulConnections = ConvertBooleanToYesNo(input, "LogSuccessfulConnections");
        var logIgnoredRules = ConvertBooleanToYesNo(input, "LogIgnoredRules");
        var logFilePath = Get<string>(Get<object>(input, "LogFilePath"), "Value", null);
        var logFileSize = Get<uint?>(Get<object>(input, "LogFileSize"), "Value");
        // For PropertyName "DomainProfile" this gives
        // "Software\Policies\Microsoft\WindowsFirewall\DomainProfile", with its "\Logging" subkey
        // used for the log settings.
        var profileKeyPath = $"{FirewallRoot}\\{context.PropertyName}";
        var logKeyPath = $"{FirewallRoot}\\{context.PropertyName}\\Logging";

        var registrySettings = new List<gpoRegistrySetting>();

        // Writes the enum's integer value. Both null and NotConfigured add nothing, so
        // unconfigured switches leave no registry entry.
        void AddNumberRegistrySetting(string keyPath, string valueName, policySwitchYesNo? value)
        {
            if (value.HasValue && value.Value != policySwitchYesNo.NotConfigured)
            {
                registrySettings.Add(MakeRegistrySetting(
                    keyPath,
                    valueName,
                    (int)value.Value,
                    regType.Number, context.GPOScope));
            }
        }

        // Writes true as 1 and false as 0. A null value adds nothing.
        void AddBoolAsNumberRegistrySetting(string keyPath, string valueName, bool? value)
        {
            if (value.HasValue)
            {
                registrySettings.Add(MakeRegistrySetting(
                    keyPath,
                    valueName,
                    value.Value ? 1 : 0,
                    regType.Number, context.GPOScope));
            }
        }

        if (firewallStatus.HasValue && firewallStatus != policySwitchOnOff.NotConfigured)
        {
            registrySettings.Add(MakeRegistrySetting(
                profileKeyPath,
                "EnableFirewall",
                (int)firewallStatus,
                regType.Number, context.GPOScope));
        }

        // The unsigned log size is cast to int? because the registry setting is stored as a
        // Number.
        if (logFileSize != null)
        {
            registrySettings.Add(MakeRegistrySetting(
                logKeyPath,
                "LogFileSize",
                (int?)logFileSize,
                regType.Number, context.GPOScope));
        }

        if (logFilePath != null)
        {
            registrySettings.Add(MakeRegistrySetting(
                logKeyPath,
                "LogFilePath",
                logFilePath,
                regType.String, context.GPOScope));
        }

        // These entries keep the stored sense of the Disable* values: DisableNotifications true
        // gives Yes, which is 'disable'. The displayed notification and unicast states below are
        // built separately with the sense inverted.
        AddNumberRegistrySetting(profileKeyPath, "AllowLocalPolicyMerge", applyLocalFirewallRules);
        AddNumberRegistrySetting(profileKeyPath, "AllowLocalIPsecPolicyMerge", applyLocalConnectionSecurityRules);
        AddNumberRegistrySetting(profileKeyPath, "DisableNotifications", displayNotifications);
        AddNumberRegistrySetting(profileKeyPath, "DisableUnicastResponsesToMulticastBroadcast", allowUnicastResponses);

        if (!string.IsNullOrEmpty(disabledInterfaces))
        {
            registrySettings.Add(MakeRegistrySetting(
                profileKeyPath,
                "DisabledInterfaces",
                disabledInterfaces,
                regType.String, context.GPOScope));
        }

        AddBoolAsNumberRegistrySetting(profileKeyPath, "DefaultInboundAction", isDefaultInboudActionEnabled);
        AddBoolAsNumberRegistrySetting(profileKeyPath, "DefaultOutboundAction", isDefaultOutboundActionEnabled);
        AddBoolAsNumberRegistrySetting(profileKeyPath, "DoNotAllowExceptions", allowExceptions);
        // Stealth mode and LogIgnoredRules go only into the registry list and have no field on
        // gpoProfileSettings.
        var stealthModeEnabled = ConvertToBool(input, "DisableStealthMode");
        AddBoolAsNumberRegistrySetting(profileKeyPath, "DisableStealthMode", stealthModeEnabled);
        AddNumberRegistrySetting(logKeyPath, "LogIgnoredRules", logIgnoredRules);
        AddNumberRegistrySetting(logKeyPath, "LogDroppedPackets", logDroppedPackets);
        AddNumberRegistrySetting(logKeyPath, "LogSuccessfulConnections", logSuccessfulConnections);

        var res = new gpoProfileSettings
        {
            firewallState = firewallStatus,
            inboundConnections = inboundConnection,
            outboundConnections = outboundConnection,
            applyLocalFirewallRules = applyLocalFirewallRules,
            applyLocalConnectionSecurityRules = applyLocalConnectionSecurityRules,
            displayNotifications = ConvertBooleanToYesNo(input, "DisableNotifications", equalsTo: false),
            allowUnicastResponses = ConvertBooleanToYesNo(input, "DisableUnicastResponsesToMulticastBroadcast", equalsTo: false),
            logDroppedPackets = logDroppedPackets,
            logSuccessfulConnections = logSuccessfulConnections,
            logFilePath = logFilePath,
            logFileSize = logFileSize,
            disabledInterfaces = disabledInterfaces,
            // Settings
            registrySettings = registrySettings.ToArray()
        };

        // Profiles other than the three known names get a null name.
        res.name = GetName(context.PropertyName);
        res.path = string.Join("/", context.Path, ResPath.FirewallPolicies);

        return res;
    }

    /// <summary>
    /// A missing nested object gives NotConfigured. Otherwise the result is Yes when Value equals
    /// equalsTo. For example Value true with equalsTo false gives No.
    /// </summary>
    private static policySwitchYesNo? ConvertBooleanToYesNo(object input, string name, bool equalsTo = true)
    {
        var item = Get<object>(input, name);

        if (item != null)
        {
            return Get<bool>(item, "Value") == equalsTo
                ? policySwitchYesNo.Yes
                : policySwitchYesNo.No;
        }

        return policySwitchYesNo.NotConfigured;
    }

    /// <summary>
    /// A missing nested object gives NotConfigured. Otherwise a true Value gives On and false gives
    /// Off.
    /// </summary>
    private static policySwitchOnOff? ConvertBooleanToOnOff(object input, string name)
    {
        var enableFirewall = Get<object>(input, name);

        if (enableFirewall != null)
        {
            return Get<bool>(enableFirewall, "Value")
                ? policySwitchOnOff.On
                : policySwitchOnOff.Off;
        }

        return policySwitchOnOff.NotConfigured;
    }

    /// <summary>
    /// Returns the nested object's Value as a nullable bool. Callers treat null as not configured
    /// and add no registry entry for it.
    /// </summary>
    private static bool? ConvertToBool(object input, string name)
    {
        return Get<bool?>(Get<object>(input, name), "Value");
    }

    private static string? GetName(string propertyName)
    {
        var res = propertyName switch
        {
            "DomainProfile" => "Domain Profile Settings",
            "PublicProfile" => "Public Profile Settings",
            "PrivateProfile" => "Private Profile Settings",
            _ => null
        };

        return res;
    }
}
