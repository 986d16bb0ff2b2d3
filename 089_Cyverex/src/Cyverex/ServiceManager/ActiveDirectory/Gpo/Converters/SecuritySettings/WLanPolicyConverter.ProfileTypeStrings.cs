/*
 * Turns wireless LAN profile values into display strings by building a resource key from ResNs, a
 * category name and the value's text, then reading it through utils.GetResourceString. Any lookup
 * that throws yields a fixed "Invalid ..." label instead. ConvertProfilesInfo lazily hands each
 * list entry to ConvertProfileInfo.
 */
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal partial class WLanPolicyConverter : GpoSettingConverterBase
    {
        internal string MapNetworkTypeString(object networkType)
        {
            try
            {
                // The value enters the key through its string form, so a networkType of 2 gives a
                // key ending in ".NetworkType.2".
                return utils.GetResourceString($"{ResNs}.StringTable.NetworkType.{networkType}");
            }
            catch (Exception)
            {
                return "Invalid Network Type";
            }
        }
        IEnumerable<ExpandoObject> ConvertProfilesInfo(object profileList)
        {
            // A null or non-enumerable argument yields an empty sequence rather than an error.
            var list = profileList as IEnumerable;
            if (list is not null)
            {
                // Entries are dynamic, so the ConvertProfileInfo call binds at run time, and
                // nothing converts until the caller enumerates.
                foreach (dynamic profile in list)
                {
                    yield return ConvertProfileInfo(profile);
                }
            }
        }
        internal string MapConnectionTypeString(object wlanProfileConnectionType)
        {
            try
            {
                return utils.GetResourceString($"{ResNs}.StringTable.ConnectionType.{wlanProfileConnectionType}");
            }
            catch (Exception)
            {
                return "Invalid Connection Type";
            }
        }
        internal string MapAdHocTypeString(object wlanProfileAdhocType)
        {
            try
            {
                return utils.GetResourceString($"{ResNs}.StringTable.adhocType.{wlanProfileAdhocType}");
            }
            catch (Exception)
            {
                return "Invalid Ad-Hoc Type";
            }
        }
        internal string MapConnectionModeString(object wlanProfileConnectionMode)
        {
            try
            {
                return utils.GetResourceString($"{ResNs}.StringTable.ConnectionMode.{wlanProfileConnectionMode}");
            }
            catch (Exception)
            {
                return "Invalid Connection Mode";
            }
        }
    }
}
