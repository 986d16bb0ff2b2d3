/*
 * Maps auth mode and supplicant mode values to display text by looking up resource strings keyed
 * on each value's text form, returning fixed text when the lookup throws.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    partial class WLanPolicyConverter : GpoSettingConverterBase
    {
        internal string MapAuthModeString(object oneXAuthMode)
        {
            try
            {
                // The value is interpolated into the key, so 3 yields
                // "{ResNs}.StringTable.authMode.3".
                return utils.GetResourceString($"{ResNs}.StringTable.authMode.{oneXAuthMode}");
            }
            catch(Exception)
            {
                // Any exception from the lookup is swallowed here.
                return "Invalid Auth Mode";
            }
        }


        internal string MapSupplicantModeString(object oneXSupplicantMode)
        {
            try
            {
                // The key segment is "SupplicantMode", capitalized unlike "authMode".
                return utils.GetResourceString($"{ResNs}.StringTable.SupplicantMode.{oneXSupplicantMode}");
            }
            catch (Exception)
            {
                return "Invalid Supplicant Mode";
            }
        }
    }
}
