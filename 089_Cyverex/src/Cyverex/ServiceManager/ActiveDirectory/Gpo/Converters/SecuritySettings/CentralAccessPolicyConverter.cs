/*
 * Wraps the list of applied central access policy names in a `gpoCapPolicy` model under a fixed
 * display name.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class CentralAccessPolicyConverter : GpoSettingConverterBase
{
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        // A missing "Caps" value leaves `centralAccessPolicies` null rather than an empty array.
        gpoCapPolicy policy = new()
        {
            centralAccessPolicies = Get<IEnumerable<string>>(input, "Caps", null)?.ToArray(),
            name = "Applied Central Access Policies",
            path = string.Join("/", context.Path, ResPath.Caps)
        };

        return policy;
    }
}
