/*
 * Holds one admin-unit entry under the keys id, dn and tag. MS365RelocateToAUJsonData fills its
 * removed and added lists with these entries.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class MS365AdminUnitJsonData : ValueJsonData<MS365AdminUnitJsonData>
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("dn")]
        public string Dn
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("tag")]
        public string Tag
        {
            get;
            set;
        }

        /// <summary>
        /// Create stores the displayName argument in Dn, so the dn key holds whatever name the
        /// caller passes.
        /// </summary>
        public static MS365AdminUnitJsonData Create(string id, string displayName, string tag)
        {
            return new MS365AdminUnitJsonData { Id = id, Dn = displayName, Tag = tag };
        }
    }
}
