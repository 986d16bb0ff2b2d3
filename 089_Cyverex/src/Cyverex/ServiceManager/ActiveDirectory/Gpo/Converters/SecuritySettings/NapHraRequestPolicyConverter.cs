/*
 * Copies the input's HRA request policy entries into the asymmetric key algorithm, hash algorithm
 * and cryptographic service provider fields of one settings node. Each entry is a name/value pair,
 * and the prefix of the name picks the field.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// NAP HRA request policy settings converter.
/// </summary>
internal class NapHraRequestPolicyConverter : GpoSettingConverterBase
{
    /// <inheritdoc/>
    public override gpoPolicySetting ConvertPolicySetting(
        object input,
        IGpoSettingContext context)
    {
        var result = new gpoNapNHraRequestPolicySettings()
        {
            name = "Health Registration Authority Request Policy Settings",
            path = string.Join("/", context.Path, ResPath.NapClientPolicies)
        };

        foreach (var policy in
            Get<IEnumerable<object>>(input, "HraRequestPolicy"))
        {
            var key =
                Get<string>(policy, "HraName");
            var value =
                Get<string>(policy, "HraValue");

            // Values are stored as read, without translation. Entries matching none of the three
            // prefixes are skipped, and if two entries share a prefix, the later one wins.
            if (key.StartsWith("Asymmetric Key Algorithms"))
            {
                result.asymmetricKeyAlgorithm = value;
            }
            else if (key.StartsWith("Hash Key Algorithms"))
            {
                result.hashAlgorithm = value;
            }
            else if (key.StartsWith("Cryptographic Service Provider"))
            {
                result.cryptographicServiceProvider = value;
            }
        }

        return result;
    }
}
