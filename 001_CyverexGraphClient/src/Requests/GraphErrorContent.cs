using Newtonsoft.Json;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Class that encapsulates the returned content from different requests on the Graph API
    /// </summary>
    public sealed class GraphErrorContent : GraphContent
    {
        /// <summary>
        /// Gets or sets the code of the error
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the message of the error
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the details of the error
        /// </summary>
        [JsonProperty("innerError")]
        public GraphResponseErrorDetails InnerError { get; set; }

        /// <summary>
        /// Gets or sets the raw value of the error
        /// </summary>
        [JsonIgnore]
        public string RawValue { get; set; } 
    }
}
