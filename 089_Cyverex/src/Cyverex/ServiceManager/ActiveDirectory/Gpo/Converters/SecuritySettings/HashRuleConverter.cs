/*
 * Converts an input object that describes a software-restriction hash rule into a gpoHashRule. It
 * copies the description, file size, security level and modification time, and places the result
 * under the additional-rules path.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    /// <summary>
    /// <b><see cref="gpoSetting.typedSetting"/></b> - <see cref="gpoHashRule"/>;
    /// <para>
    /// <b><see cref="gpoPolicySetting.path"/></b> - "Windows Settings/Security Settings/Software Restriction Policies/Additional Rules/...";
    /// </para>
    /// </summary>
    internal class HashRuleConverter : GpoSettingConverterBase
    {
        public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
        {
            // FileSize is read as ulong and cast to long. In an unchecked context, a value above
            // long.MaxValue wraps to a negative number. The path is context.Path joined with
            // ResPath.SoftwareRestrictionPoliciesAdditionalRules by "/".
            var setting = new gpoHashRule
            {
                fileDescription = Get<string>(input, "FileDescription"),
                description = Get<string>(input, "Description"),
                fileSize = (long)Get<ulong>(input, "FileSize"),
                securityLevel = Get<securityLevel>(input, "SecurityLevel"),
                modificationTime = Get<DateTime>(input, "ModificationTime"),

                path = string.Join("/", context.Path, ResPath.SoftwareRestrictionPoliciesAdditionalRules)
            };

            return setting;
        }
    }
}
