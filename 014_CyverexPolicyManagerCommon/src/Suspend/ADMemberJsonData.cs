/*
 * Holds one member record serialized under the keys sid, dn, id, mail, type and tag.
 * ADMembersJsonData.Add builds these records from its arguments, passing each value through
 * unchanged, and keeps them in its Members list.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ADMemberJsonData : ValueJsonData<ADMemberJsonData>
    {
        [Newtonsoft.Json.JsonProperty("sid")]
        public string Sid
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

        [Newtonsoft.Json.JsonProperty("id")]
        public string Id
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

        /// <summary>
        /// Type is free text, and nothing in this class limits the values it may hold.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("type")]
        public string Type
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
    }
}
