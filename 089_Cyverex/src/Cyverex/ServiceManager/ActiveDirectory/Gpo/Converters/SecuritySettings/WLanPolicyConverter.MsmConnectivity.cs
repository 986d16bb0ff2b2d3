/*
 * Turns parts of a dynamic WLAN profile's MSM section into display values: the connectivity PHY
 * types become one comma-joined string under a localized label, and a PMK cache mode becomes a
 * policyState.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

#endregion

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal partial class WLanPolicyConverter : GpoSettingConverterBase
    {


        private ExpandoObject ConvertMsmInfo(dynamic wlanProfileMsm)
        {
            var TmsmInfo = new ExpandoObject();
            // The dictionary view allows adding a key that is only known at runtime, from the
            // resource string.
            IDictionary<string, object> msmInfoDictionary = TmsmInfo;

            // A PhyType that is null or not enumerable gives an empty array, so the entry's value
            // is an empty string.
            object[] args = (wlanProfileMsm.Connectivity.PhyType as IEnumerable)?.Cast<object>().ToArray() ?? new object[0];
            msmInfoDictionary.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.MSM.phyTypes"), string.Join(", ", args));

            return TmsmInfo;
        }

        internal policyState ConvertStringToSwitch(object wlanProfileMsmSecurityPMKCacheMode)
        {
            // The parse ignores case, and any text that fails to parse falls back to Disabled.
            if (Enum.TryParse(wlanProfileMsmSecurityPMKCacheMode.ToString(), true, out policyState policyResult))
            {
                return policyResult;
            }
            else
            {
                return policyState.Disabled;
            }
        }

    }
}
