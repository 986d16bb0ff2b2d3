/*
 * Builds a software restriction general properties setting from a dynamic source object. It copies
 * the source's enumerated and array values and reads the trusted-publisher options from the nested
 * TrustedPublishers object. The revocation check is put together from two boolean flags. The
 * result gets a fixed name and a path under the context's software restriction policies node.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class SoftwareRestrictionGeneralPropertiesConverter : GpoSettingConverterBase
{
    public override gpoPolicySetting ConvertPolicySetting(
        dynamic input,
        IGpoSettingContext context)
    {
        dynamic trustedPublishers = Get<dynamic>(input, "TrustedPublishers");
        dynamic revokeCheckUI = Get<dynamic>(trustedPublishers, "RevokeCheck");
        // Stays null when the source has no RevokeCheck object, so the setting then carries no
        // revocation check at all.
        revokeCheck? revokeCheck = default;

        if (revokeCheckUI != null)
        {
            // ORs in one member for each true flag: Publisher true and Timestamp false gives
            // PublisherOnly, both true gives the union of both members, and both false gives the
            // enum's zero value rather than null.
            revokeCheck =
                (Get<bool>(revokeCheckUI, "Publisher")
                    ? Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.revokeCheck.PublisherOnly
                    : default)
                | (Get<bool>(revokeCheckUI, "Timestamp")
                    ? Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.revokeCheck.TimestampOnly
                    : default);
        }

        return new gpoSoftwareRestrictionGeneralProperties
        {
            applicableBinaries = Get<applicableBinaries>(input, "ApplicableBinaries"),
            applicableUsers = Get<applicableUsers>(input, "ApplicableUsers"),
            certificateRulesEnabled = Get<certificateRulesEnabled>(input, "CertificateRulesEnabled"),
            executableFiles = Get<string[]>(input, "ExecutableFiles"),
            trustedPublishersPublishSelector = Get<trustedPublishersPublishSelector>(trustedPublishers, "PublishSelector"),
            revokeCheck = revokeCheck,
            defaultSecurityLevel = Get<securityLevel>(input, "DefaultSecurityLevel")
        }
        .With(x =>
        {
            x.name = ResPath.Properties;
            x.path = string.Join("/", context.Path, ResPath.SoftwareRestrictionPolicies);
        });
    }
}
