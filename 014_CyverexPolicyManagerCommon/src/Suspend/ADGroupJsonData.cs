/*
 * Holds one group record serialized under the keys sid, dn, id, mail and tag. ADGroupsJsonData
 * keeps these records in its Groups list and builds each one in its Add method.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ADGroupJsonData : ValueJsonData<ADGroupJsonData>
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

        [Newtonsoft.Json.JsonProperty("tag")]
        public string Tag
        {
            get;
            set;
        }
    }
}
