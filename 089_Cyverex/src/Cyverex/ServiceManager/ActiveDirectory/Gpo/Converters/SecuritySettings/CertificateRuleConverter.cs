/*
 * Maps one software-restriction certificate rule from the input into a `gpoCertificateRule` placed
 * under the additional-rules path. No name is set on the model.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class CertificateRuleConverter : GpoSettingConverterBase
{
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        gpoCertificateRule policy = new()
        {
            subjectName = Get<string?>(input, "SubjectName", null),
            description = Get<string?>(input, "Description", null),
            certificate = Get<byte[]?>(input, "Certificate", null),
            securityLevel = Get(input, "SecurityLevel", securityLevel.Disallowed),
            modificationTime = Get<DateTime>(input, "ModificationTime", default),
            path = string.Join("/", context.Path, ResPath.SoftwareRestrictionPoliciesAdditionalRules)
        };

        return policy;
    }
}
