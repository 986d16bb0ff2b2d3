using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// OData error body ("odata.error" with a code and a language-tagged message).
    /// </summary>
    public class GraphError
    {
        [JsonProperty("odata.error")]
        public GraphODataError ODataError { get; set; }
    }

    public class GraphODataError
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public GraphErrorMessage Message { get; set; }
    }

    public class GraphErrorMessage
    {
        [JsonProperty("lang")]
        public string Lang { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
