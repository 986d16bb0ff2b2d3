using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// One request of a JSON batch ("$batch").
    /// </summary>
    public class BatchRequestItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("headers", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Headers { get; set; }

        [JsonProperty("body", NullValueHandling = NullValueHandling.Ignore)]
        public object Body { get; set; }
    }
}
