/*
 * Turns a wireless policy's network filter into a display object keyed by localized resource
 * strings. The deny-all ESS and IBSS switches are added only when their Specified flags are set,
 * and each allow or block list is added only when it holds networks, flattened by ConvertNetworks
 * into one string.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

partial class WLanPolicyConverter
{
    /// <summary>
    /// wlanPolicy.NetworkFilter is expected to be non-null, since every branch reads it directly.
    /// </summary>
    private ExpandoObject ConvertFilterInfo(dynamic wlanPolicy)
    {
        var filterInfo = new ExpandoObject();
        // The dictionary view lets runtime keys be added; Add throws on a repeated key, so the
        // resource strings must differ.
        var dictionary = filterInfo as IDictionary<string, object>;

        if (wlanPolicy.NetworkFilter.DenyAllESSSpecified)
        {
            dictionary.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.networkFilter.denyAllESS"), ConvertToSwitch(wlanPolicy.NetworkFilter, "DenyAllESS"));
        } // end if;

        if (wlanPolicy.NetworkFilter.DenyAllIBSSSpecified)
        {
            dictionary.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.networkFilter.denyAllIBSS"), ConvertToSwitch(wlanPolicy.NetworkFilter, "DenyAllIBSS"));
        } // end if;

        // A null list, null Network array or empty array all skip the entry, so no empty value is
        // shown.
        if (wlanPolicy.NetworkFilter.AllowList != null && wlanPolicy.NetworkFilter.AllowList.Network != null && wlanPolicy.NetworkFilter.AllowList.Network.Length != 0)
        {
            dictionary.Add(
                utils.GetResourceString("Settings.Windows.Security.WLanSvc.AllowList.Title"),
                ConvertNetworks(
                    wlanPolicy.NetworkFilter.AllowList.Network
                )
            );
        } // end if;

        if (wlanPolicy.NetworkFilter.BlockList != null && wlanPolicy.NetworkFilter.BlockList.Network != null && wlanPolicy.NetworkFilter.BlockList.Network.Length != 0)
        {
            dictionary.Add(
                utils.GetResourceString("Settings.Windows.Security.WLanSvc.DenyList.Title"),
                ConvertNetworks(
                    wlanPolicy.NetworkFilter.BlockList.Network
                )
            );
        } // end if;

        return filterInfo;
    } // end ConvertFilterInfo;

    /// <summary>
    /// Lists the networks of an allow or deny list as "name  (Type: type)" entries, in the same
    /// form as GetString.
    /// </summary>
    private static string ConvertNetworks(dynamic networks)
    {
        // OfType drops null elements; networks Home/ESS and Lab/IBSS give "Home  (Type: ESS); Lab
        // (Type: IBSS)".
        return string.Join("; ", ((IEnumerable)networks).OfType<dynamic>()
            .Select(i => string.Format("{0}  (Type: {1})", i.NetworkName, i.NetworkType)));
    } // end ConvertNetworks;
} // end class
