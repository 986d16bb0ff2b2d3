/*
 * Holds a list of named system counter values and loads it from JSON; InitNew starts an empty
 * list, and FromJson replaces the list only when the parsed JSON carries a Counters value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Misc
{
    [Serializable]
    public class JsonSystemCounterValue
    {
        public string SystemName { get; set; }

        public string Name { get; set; }

        public long Count { get; set; }


        public DateTime CollectedDateTime { get; set; }

        public string Tag { get; set; }
    }


    [Serializable]
    public class JsonSystemCounterHolder
    {
        public void InitNew()
        {
            Counters = new List<JsonSystemCounterValue>();
        }


        /// <summary>
        /// Returns false only when deserialization throws, leaving Counters untouched; JSON that
        /// parses to null or has no Counters also returns true, without changing the list.
        /// </summary>
        public bool FromJson(string json)
        {
            try
            {
                var jObj = JsonConvert.DeserializeObject<JsonSystemCounterHolder>(json);
                if (jObj != null && jObj.Counters != null)
                {
                    this.Counters = jObj.Counters;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        [JsonProperty(PropertyName = "Counters")]
        [JsonConverter(typeof(SingleOrArrayConverter<JsonSystemCounterValue>))]
        public List<JsonSystemCounterValue> Counters { get; set; }
    }
}
