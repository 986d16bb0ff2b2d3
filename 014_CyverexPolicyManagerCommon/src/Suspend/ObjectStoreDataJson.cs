/*
 * JSON reference to a stored object: its id, source, display name, type and an optional tag.
 */
using System;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class ObjectStoreDataJson
    {
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("tag")]
        public string Tag { get; set; }

        /// <summary>
        /// The argument order (id, source, displayName, objtype) differs from the property order,
        /// so check the positions when calling; Tag is left null.
        /// </summary>
        public static ObjectStoreDataJson Create(string id, string source, string displayName, string objtype)
        {
            ObjectStoreDataJson item = new Common.Suspend.ObjectStoreDataJson();
            item.Id = id;
            item.Source = source;
            item.DisplayName = displayName;
            item.Type = objtype;
            return item;
        }
    }
}
