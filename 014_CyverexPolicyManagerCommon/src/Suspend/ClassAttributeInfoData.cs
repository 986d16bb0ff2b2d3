/*
 * JSON data pairing a list of attribute names with a name-to-display dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ClassAttributeInfoData
    {
        [JsonProperty("attributes")]
        [JsonConverter(typeof(SingleOrArrayWriteConverter<string>))]
        public List<string> Attributes { get; set; }

        [JsonProperty("displaySpecifiers")]
        public Dictionary<string,string> DisplaySpecifiers { get; set; }

        /// <summary>
        /// Create returns both collections empty, whereas the parameterless constructor leaves them
        /// null, so callers that add to them should start here.
        /// </summary>
        public static ClassAttributeInfoData Create()
        {
            ClassAttributeInfoData item = new Suspend.ClassAttributeInfoData();
            item.Attributes = new List<string>();
            item.DisplaySpecifiers = new Dictionary<string, string>();
            return item;
        }
    }
}
