/*
 * Converts a software restriction path rule into a path rule node placed under the software
 * restriction additional rules path.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// Sofware restriction path rule converter.
/// </summary>
internal class PathRuleConverter : GpoSettingConverterBase
{
    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        // The rule's Path serves as both its display name and its file path. The security level
        // and modification time are read as typed values, not as text.
        var result = new gpoPathRule()
        {
            name =
                Get<string>(input, "Path"),
            filePath =
                Get<string>(input, "Path"),
            description =
                Get<string>(input, "Description"),
            securityLevel =
                Get<securityLevel>(input, "SecurityLevel"),
            modificationTime =
                Get<DateTime>(input, "ModificationTime"),
            path = string.Join("/", context.Path,
                ResPath.SoftwareRestrictionPoliciesAdditionalRules),
        };

        return result;
    }
}
