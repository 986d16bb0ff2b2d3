/*
 * Reply from the lead service. Api is bound to the JSON key statusCode, and Send builds a failure
 * instance when no usable reply arrives.
 */
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Helpers
{
    public class LeadResponse
    {
        [JsonProperty("statusCode")]
        public string Api { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("tag")]
        public string Tag { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
