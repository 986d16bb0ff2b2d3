using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Security;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    /// <summary>
    /// Class WLanPolicyConverter.
    /// Implements the <see
    /// cref="Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.GpoSettingConverterBase" />
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.GpoSettingConverterBase"
    /// />
    internal partial class WLanPolicyConverter : GpoSettingConverterBase
    {
    }
}
