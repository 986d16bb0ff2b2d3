using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// One answer of a batch, matched to its request by Id.
    /// </summary>
    public class BatchResponseItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("headers")]
        public Dictionary<string, string> Headers { get; set; }

        [JsonProperty("body")]
        public JObject Body { get; set; }
    }
}
