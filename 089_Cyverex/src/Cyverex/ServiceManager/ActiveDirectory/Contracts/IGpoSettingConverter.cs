/*
 * Converts an untyped input object into a gpoPolicySetting, using an IGpoSettingContext for the
 * surrounding scope, GPO and domain details.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    public interface IGpoSettingConverter
    {
        gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context);
    }
}
