/*
 * Holds one group as id, name and tag keys. Unlike the other group records it has no dn or mail
 * and no Create helper, so callers fill it with an object initializer.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class OfficeGroupJsonData : ValueJsonData<OfficeGroupJsonData>
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name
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
