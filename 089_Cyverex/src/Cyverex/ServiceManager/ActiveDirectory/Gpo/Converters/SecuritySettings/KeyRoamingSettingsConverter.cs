/*
 * Converts a credential roaming setting into a gpoKeyRoamingSettings and derives the matching
 * registry values under the AutoEnrollment policy key. It writes DIMSRoaming each time, and adds
 * the three numeric limits only when the input has them.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class KeyRoamingSettingsConverter : GpoSettingConverterBase
{
    /// <summary>
    /// The key path and the four value names are internal, so other code in the assembly can refer
    /// to the same registry entries.
    /// </summary>
    internal const string KeyPath = "Software\\Policies\\Microsoft\\Cryptography\\AutoEnrollment";
    internal const string DIMSRoaming = "DIMSRoaming";
    internal const string DIMSRoamingTombstoneDays = "DIMSRoamingTombstoneDays";
    internal const string DIMSRoamingMaxNumTokens = "DIMSRoamingMaxNumTokens";
    internal const string DIMSRoamingMaxTokenSize = "DIMSRoamingMaxTokenSize";

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        var enabled = Get<bool>(input, "Enabled");
        var roamCredManTokens = Get<bool>(input, "RoamCredManTokens");
        // These reads can come back null, as the checks below show, and null marks a limit that
        // the policy leaves unset.
        var tombstoneDays = GetRegUInt32Setting(input, "MaxTombstoneDays");
        var maxNumTokens = GetRegUInt32Setting(input, "MaxNumTokens");
        var maxTokenSize = GetRegUInt32Setting(input, "MaxTokenSize");
        // policyValue is read by reflection and unboxed straight to uint, so it throws if the
        // field holds any other boxed type.
        var dimsRoaming = (uint)ReflectionUtils.GetField(input, "policyValue");

        // DIMSRoaming always goes first, so the list holds between one and four entries.
        var registrySettings = new List<gpoRegistrySetting>
        {
            MakeRegistrySetting(KeyPath, DIMSRoaming, dimsRoaming, regType.Number, context.GPOScope)
        };

        // Each limit is added only when present. For example, if only MaxNumTokens is set, the
        // list is DIMSRoaming then DIMSRoamingMaxNumTokens.
        if (tombstoneDays != null)
        {
            registrySettings.Add(MakeRegistrySetting(KeyPath, DIMSRoamingTombstoneDays, (uint)tombstoneDays, regType.Number, context.GPOScope));
        }

        if (maxNumTokens != null)
        {
            registrySettings.Add(MakeRegistrySetting(KeyPath, DIMSRoamingMaxNumTokens, (uint)maxNumTokens, regType.Number, context.GPOScope));
        }

        if (maxTokenSize != null)
        {
            registrySettings.Add(MakeRegistrySetting(KeyPath, DIMSRoamingMaxTokenSize, (uint)maxTokenSize, regType.Number, context.GPOScope));
        }

        // The nullable limits are copied as they are, so a limit missing from the registry list is
        // also null on the result.
        return new gpoKeyRoamingSettings
        {
            enabled = ConvertToPolicyState(enabled),
            roamCredManTokens = ConvertToPolicyState(roamCredManTokens),
            maxTombstoneDays = tombstoneDays,
            maxNumTokens = maxNumTokens,
            maxTokenSize = maxTokenSize,
            registrySettings = registrySettings.ToArray(),
            name = ResPath.Properties,
            path = string.Join("/", new[] { context.Path, ResPath.CredentialRoamingSettings })
        };
    }
}
