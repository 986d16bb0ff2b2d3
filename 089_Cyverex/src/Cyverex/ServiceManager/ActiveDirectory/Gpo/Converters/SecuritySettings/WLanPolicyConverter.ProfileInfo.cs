/*
 * Turns one wireless profile object, read dynamically, into an ExpandoObject whose keys are
 * localized captions and whose values are display strings or nested objects from sibling
 * converters. Name and connection type are always added, while optional fields appear only when
 * their Specified flag is set. SSIDs are flattened into one string, and the MSM connectivity,
 * security, 802.1x and IHV sections are added only when their source objects are non-null.
 */
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Wireless network (IEEE 802.11) policies
/// </summary>
internal partial class WLanPolicyConverter : GpoSettingConverterBase
{
    private ExpandoObject ConvertProfileInfo(dynamic wlanProfile)
    {
        var o = new ExpandoObject();
        // Viewing the ExpandoObject as a dictionary lets keys come from resource strings; Add
        // throws if two captions resolve to the same text.
        IDictionary<string, object> d = o;

        // A missing name still adds an entry, with a null value.
        d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.Profile.name"), wlanProfile.Name?.ToString());

        d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.Profile.connectionType"), MapConnectionTypeString(wlanProfile.ConnectionType));

        // These fields are optional in the source, so the Specified flag is what tells an unset
        // enum apart from its default value.
        if (wlanProfile.AdHocTypeSpecified)
            d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.Profile.adHocType"), MapAdHocTypeString(wlanProfile.AdHocType));

        if (wlanProfile.ConnectionModeSpecified)
            d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.Profile.connectionMode"), MapConnectionModeString(wlanProfile.ConnectionMode));

        if (wlanProfile.AutoSwitchSpecified)
            d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.Profile.autoSwitch"), ConvertToSwitch(wlanProfile, "AutoSwitch"));

        // SSID
        if (wlanProfile.SsidConfig.Length != 0)
        {
            // OfType<dynamic> lets LINQ enumerate the non-generic array.
            IEnumerable<dynamic> ssids = (wlanProfile.SsidConfig as IEnumerable).OfType<dynamic>();
            d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.TableTitles.SSID"),
                string.Join("; ", ssids.Select((a) =>
                {
                    // For example, a hidden config named "A" and "B" followed by a visible "X"
                    // renders as "Hidden: A, B; X".
                    var hidden = a.NonBroadcast ? "Hidden: " : "";
                    var names = a.Ssid as IEnumerable;
                    var name = string.Join(", ", names.OfType<dynamic>().Select(f => f.Name));
                    return hidden + name;
                })));
        }

        // WLAN/Wi-Fi Direct Services connect settings
        var msm = wlanProfile.Msm;
        if (msm != null)
        {
            if (msm.Connectivity != null)
                d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.TableTitles.MSMConnectivity"), ConvertMsmInfo(msm));

            // MSM Security
            if (msm.Security != null)
            {
                d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.TableTitles.MSMSecurity"), ConvertMsmSecurity(msm));
                // The 802.1x section is read only from within MSM security.
                var oneX = msm.Security.OneX;
                // 802.1x
                if (oneX != null)
                {
                    d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.TableTitles.OneX"), ConvertOneXInfo(oneX));
                }
            }

            // Additional data from 3rd-party IHV for WLAN client service
            var ihv = wlanProfile.Ihv;
            // The IHV section is checked only after Msm is found non-null.
            if (ihv != null)
            {
                d.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.IHV.Title"), ConvertIhvInfo(ihv));
            }
        }

        return o;
    }
}
