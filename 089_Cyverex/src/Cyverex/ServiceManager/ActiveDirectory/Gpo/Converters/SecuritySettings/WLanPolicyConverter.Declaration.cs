using Cyverex.ServiceManager.Policy.Contracts;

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
