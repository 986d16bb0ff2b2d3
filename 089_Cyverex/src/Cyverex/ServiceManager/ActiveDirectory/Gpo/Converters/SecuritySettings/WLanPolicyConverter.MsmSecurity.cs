/*
 * Builds a flat, localized key/value view of the MSM security block of a wireless profile. It
 * reads a late-bound profile node and takes each label from utils.GetResourceString. An entry is
 * added only when its source value is present: optional settings are gated by their Specified
 * flags, and string values must be non-empty. Each label must resolve to a distinct key, because
 * Add on the expando throws for a repeated key.
 */
using System.Dynamic;

using SimpleImpersonation;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Convert raw <see cref="Settings"/> entries to named string types.
/// </summary>
internal partial class WLanPolicyConverter :
    GpoSettingConverterBase
{
    /// <summary>
    /// The caller must pass a non-null node that has a Security member. Access is dynamic, so a
    /// missing member fails only at run time.
    /// </summary>
    private ExpandoObject ConvertMsmSecurity(
        dynamic? wlanProfileMsm)
    {
        // Using the dictionary interface lets keys be computed at run time; the cast on return
        // gives back this same object.
        var result = new ExpandoObject() as IDictionary<string, object?>;

        // Authentication and Encryption are always written, as text via ToString, whenever the
        // AuthEncryption node exists.
        if (wlanProfileMsm.Security.AuthEncryption != null)
        {
            result.Add(
                utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.authEncryption.authentication"),
                wlanProfileMsm.Security.AuthEncryption.Authentication.ToString()
            );

            result.Add(
                utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.authEncryption.Encryption"),
                wlanProfileMsm.Security.AuthEncryption.Encryption.ToString()
            );

            // The Specified flag marks whether the optional UseOneX value was supplied.
            // ConvertToSwitch takes the parent node plus the property name.
            if (wlanProfileMsm.Security.AuthEncryption.UseOneXSpecified)
            {
                result.Add(
                    utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.authEncryption.useOneX"),
                    ConvertToSwitch(wlanProfileMsm.Security.AuthEncryption, "UseOneX")
                );
            }

            if (wlanProfileMsm.Security.AuthEncryption.FipsModeSpecified)
            {
                result.Add(
                    utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.authEncryption.fipsMode"),
                    ConvertToSwitch(wlanProfileMsm.Security.AuthEncryption, "FipsMode")
                );
            }
        }

        // Here the switch is built from the value itself, not from a node and a property name.
        if (wlanProfileMsm.Security.PMKCacheModeSpecified)
        {
            result.Add(
                utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.PMKCacheMode"),
                this.ConvertStringToSwitch(wlanProfileMsm.Security.PMKCacheMode)
            );
        }

        // TTL, size and throttle are passed through as raw strings; null or empty values add
        // nothing.
        if (wlanProfileMsm.Security.PMKCacheTTL != null &&
            wlanProfileMsm.Security.PMKCacheTTL.Length > 0)
        {
            result.Add(
                utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.PMKCacheTTL"),
                wlanProfileMsm.Security.PMKCacheTTL
            );
        }

        if (wlanProfileMsm.Security.PMKCacheSize != null &&
            wlanProfileMsm.Security.PMKCacheSize.Length > 0)
        {
            result.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.PMKCacheSize"), wlanProfileMsm.Security.PMKCacheSize);
        }

        if (wlanProfileMsm.Security.PreAuthModeSpecified)
        {
            result.Add(
                utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.preAuthMode"),
                this.ConvertStringToSwitch(wlanProfileMsm.Security.PreAuthMode)
            );
        }

        if (wlanProfileMsm.Security.PreAuthThrottle != null &&
            wlanProfileMsm.Security.PreAuthThrottle.Length > 0)
        {
            result.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.preAuthThrottle"), wlanProfileMsm.Security.PreAuthThrottle);
        }

        return (ExpandoObject)result;
    }
}
