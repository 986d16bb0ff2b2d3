/*
 * Builds one display string listing each network in the WLAN policy's allow list, giving its name
 * and type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal partial class WLanPolicyConverter : GpoSettingConverterBase
    {
        private static string GetString(dynamic network, dynamic wlanPolicy)
        {
            var separator = "; ";

            // OfType keeps only the non-null entries of the allow list.
            var networks = (wlanPolicy.NetworkFilter.AllowList.Network as IEnumerable).OfType<dynamic>();

            // Two networks give "A  (Type: X); B  (Type: Y)", and an empty allow list gives an
            // empty string.
            return string.Join(separator,
                networks.Select(i => string.Format("{0}  (Type: {1})", i.NetworkName, i.NetworkType)));
        }
    }
}
