/*
 * Converts application-control file rules (hash, path and publisher) and a rule collection's
 * enforcement mode into schema objects. A shared generic method reads the common rule properties,
 * resolves the user-or-group SID to a principal in the context's domain, and serializes the
 * conditions to JSON. The path and publisher converters then add serialized exceptions. Every path
 * ends with a display name for the rule collection. That name comes from the Type of the context's
 * parent object and is looked up in resource strings from the input's assembly.
 */
using System;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Holds the field mapping shared by the three file-rule converters; each subclass only picks the
/// concrete rule type.
/// </summary>
internal abstract class FileRuleConverterBase : SecurityConverterBase
{
    public FileRuleConverterBase(ILog log, ISecurityDescriptorConverter sdConverter, IJsonSerializer jsonSerializer)
        : base(log, sdConverter, jsonSerializer)
    {
    }

    /// <summary>
    /// The new() constraint lets the fields be set in one initializer; a caller adds the fields
    /// that only its own rule type has on the returned object.
    /// </summary>
    public T ConvertPolicySetting<T>(object input, IGpoSettingContext context)
        where T : gpoFileRuleBase, new()
    {
        var userOrGroupSid = Get<string>(input, "UserOrGroupSid");
        // The SID is resolved against context.DomainId, so the same SID can map differently in
        // another domain.
        var userOrGroup = ConvertToSecurityPrincipal(userOrGroupSid, context.DomainId);

        // The ! only silences the nullable warning and does not check what Serialize returns.
        var policySetting = new T
        {
            id = Get<string>(input, "Id"),
            name = Get<string>(input, "Name"),
            description = Get<string>(input, "Description"),
            user = userOrGroup,
            action = Get<ruleAction>(input, "Action"),
            conditions = _jsonSerializer.Serialize(Get<object>(input, "Conditions"))!,
            path = string.Join("/", context.Path, ResPath.AppControl, GetDisplayNameForRuleCollection(input, context))
        };
        return policySetting;
    }

    /// <summary>
    /// The collection type is read from context.ParentObject, not from input; input is used only to
    /// find the assembly holding the resources. For example, Type "Exe" reads the key
    /// Settings.Windows.Security.Srp.ExeRulesDisplayName, while any other value, such as "Appx", is
    /// put into the generic display-name format string.
    /// </summary>
    public static string GetDisplayNameForRuleCollection(object input, IGpoSettingContext context)
    {
        var rUtils = new ReflectionUtils(input.GetType().Assembly);
        var parent = context.ParentObject;
        // The rule collection must be the parent object in the context.
        var ruleType = Get<string>(parent, "Type");
        return ruleType switch
        {
            "Exe" or "Msi" or "Script" => rUtils.GetResourceString($@"Settings.Windows.Security.Srp.{ruleType}RulesDisplayName"),
            _ => string.Format(rUtils.GetResourceString("Settings.Windows.Security.Srp.GenericRulesDisplayName"), ruleType)
        };
    }
}

internal class FileHashRuleConverter : FileRuleConverterBase
{
    public FileHashRuleConverter(ILog log, ISecurityDescriptorConverter sdConverter, IJsonSerializer jsonSerializer)
        : base(log, sdConverter, jsonSerializer)
    {
    }

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        // Hash rules carry only the common fields; no exceptions are read.
        return ConvertPolicySetting<gpoFileHashRule>(input, context);
    }
}

internal class FilePathRuleConverter : FileRuleConverterBase
{
    public FilePathRuleConverter(ILog log, ISecurityDescriptorConverter sdConverter, IJsonSerializer jsonSerializer)
        : base(log, sdConverter, jsonSerializer)
    {
    }

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        var policySetting = ConvertPolicySetting<gpoFilePathRule>(input, context);
        // Exceptions are serialized the same way as the conditions, as JSON text.
        policySetting.exceptions = _jsonSerializer.Serialize(Get<object>(input, "Exceptions"))!;
        return policySetting;
    }
}

internal class FilePublisherRuleConverter : FileRuleConverterBase
{
    public FilePublisherRuleConverter(ILog log, ISecurityDescriptorConverter sdConverter, IJsonSerializer jsonSerializer)
        : base(log, sdConverter, jsonSerializer)
    {
    }

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        var policySetting = ConvertPolicySetting<gpoFilePublisherRule>(input, context);
        policySetting.exceptions = _jsonSerializer.Serialize(Get<object>(input, "Exceptions"))!;
        return policySetting;
    }
}

/// <summary>
/// Uses the static display-name helper so the enforcement mode gets the same path as the rules in
/// its collection.
/// </summary>
internal class EnforcementModeConverter : GpoSettingConverterBase
{
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        var policySetting = new gpoEnforcementMode
        {
            path = string.Join("/", context.Path, ResPath.AppControl, FileRuleConverterBase.GetDisplayNameForRuleCollection(input, context)),
            enforcementMode = Get(input, "Mode", default(enforcementMode))
        };
        return policySetting;
    }
}
