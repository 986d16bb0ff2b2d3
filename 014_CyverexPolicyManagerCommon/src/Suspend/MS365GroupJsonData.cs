/*
 * Holds one group entry under the keys id, dn, mail and tag. MS365GroupsJsonData keeps four lists
 * of these: groups removed from and added to, as member or as owner.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class MS365GroupJsonData : ValueJsonData<MS365GroupJsonData>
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

        [Newtonsoft.Json.JsonProperty("mail")]
        public string Mail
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
        /// The displayName argument is stored in Dn. All four values pass through unchanged, nulls
        /// included.
        /// </summary>
        public static MS365GroupJsonData Create(string id, string displayName, string mail, string tag)
        {
            return new MS365GroupJsonData { Id = id, Dn = displayName, Mail = mail, Tag = tag };
        }
    }
}
