/*
 * Adds a ParentOU value to each member inside an item's MembersData dynamic property, but only
 * when the request asks for the MembersData/ParentOU attribute. MembersData may be an array of
 * dynamicObject, whose property dictionaries are edited in place. It may also be a JSON string
 * holding either a "value" array of members or a single member object, which is parsed, edited and
 * written back. The parent OU is FspD when that is non-empty; otherwise it is the canonical name
 * of the parent DN of D.
 */
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.Core.Executors
{
    internal static class MembersDataPostProcessor
    {
        internal static List<resultItem> PostProcess(this List<resultItem> items, IAdditionalRequestQueryOptions requestOptions)
        {
            // Null input is passed back untouched, so callers can chain this without checks.
            if (items == null || requestOptions == null) return items;

            if (!requestOptions.IsAttributeRequested("MembersData/ParentOU")) return items;

            foreach (var item in items)
            {
                if (item?.DynamicProperties == null) continue;
                AddMembersDataParentOU(item.DynamicProperties);
            }

            return items;
        }

        private static void AddMembersDataParentOU(IDictionary<string, object> properties)
        {
            if (properties == null) return;

            if (!properties.TryGetValue("MembersData", out var membersDataObj)) return;

            // Array elements are changed through their own DynamicProperties, so the array does
            // not need to be stored back.
            if (membersDataObj is dynamicObject[] membersDataArray)
            {
                foreach (var membersData in membersDataArray)
                {
                    var mdProps = membersData.DynamicProperties;
                    SetParentOU(mdProps);
                }
                return;
            }

            // Any other type, or a blank string, is left as it is.
            if (membersDataObj is not string membersDataJson || string.IsNullOrWhiteSpace(membersDataJson)) return;

            // Any exception, for example from malformed JSON, is swallowed. MembersData then keeps
            // its original string.
            try
            {
                var membersData = JObject.Parse(membersDataJson);
                if (membersData["value"] is JArray memberArray)
                {
                    foreach (var member in memberArray.OfType<JObject>())
                    {
                        SetParentOU(member);
                    }
                }
                else
                {
                    SetParentOU(membersData);
                }
                // The edited JSON is serialized again, so the property stays a string but may be
                // formatted differently from the input.
                properties["MembersData"] = membersData.ToString();
            }
            catch { }
        }

        /// <summary>
        /// Returns null when both inputs are empty, and callers then add no ParentOU.
        /// </summary>
        private static string ResolveParentOU(string fspD, string distinguishedName)
        {
            if (!string.IsNullOrEmpty(fspD)) return fspD;
            if (!string.IsNullOrEmpty(distinguishedName)) return DNPathHelpers.GetCanonicalNameForDnS(DNPathHelpers.GetParentDnForDnS(distinguishedName));
            return null;
        }

        private static void SetParentOU(JObject member)
        {
            if (member == null) return;

            string parentOU = ResolveParentOU(member["FspD"]?.Value<string>(), member["D"]?.Value<string>());

            if (parentOU != null)
            {
                member["ParentOU"] = parentOU;
            }
        }

        private static void SetParentOU(IDictionary<string, object> properties)
        {
            if (properties == null) return;

            // A value that is present but not a string is treated as missing.
            string fspD = properties.TryGetValue("FspD", out var fspDObj) ? fspDObj as string : null;
            string distinguishedName = properties.TryGetValue("D", out var dObj) ? dObj as string : null;

            string parentOU = ResolveParentOU(fspD, distinguishedName);

            if (parentOU != null)
            {
                properties["ParentOU"] = parentOU;
            }
        }
    }
}
