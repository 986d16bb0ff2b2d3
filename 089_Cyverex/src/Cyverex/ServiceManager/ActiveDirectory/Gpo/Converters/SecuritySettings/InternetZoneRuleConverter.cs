/*
 * Maps an internet zone rule from the input into a gpoInternetZoneRule, filed under the software
 * restriction additional rules path.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class InternetZoneRuleConverter : GpoSettingConverterBase
{
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        // Zone and security level are read with a default passed as the third argument, while
        // modificationTime is read without one.
        return new gpoInternetZoneRule
        {
            zone = Get<zone>(input, "Zone", default),
            securityLevel = Get<securityLevel>(input, "SecurityLevel", default),
            modificationTime = Get<DateTime>(input, "modificationTime"),
            path = string.Join("/", new[] { context.Path, ResPath.SoftwareRestrictionPoliciesAdditionalRules })
        };
    }
}
