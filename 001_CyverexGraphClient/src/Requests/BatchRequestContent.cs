using System.Collections.Generic;
using System.Net.Http;
using Cyverex.Graph.Client.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// The raw request object for a “batch” request.
    /// </summary>
    public sealed class BatchRequestContent
    {
        /// <summary>
        /// Gets or sets requests.
        /// </summary>
        [JsonProperty("requests")]
        public List<BatchInnerRequestContent> InnerRequests { get; set; }

        /// <summary>
        /// Builds the HTTP content to be sent in the HTTP request's Body
        /// </summary>
        /// <returns>HTTP content to be sent in the body of the request</returns>
        public HttpContent GetHttpContent()
        {
            // Serializes this object through the JsonProperty names; the StringContent is created
            // without an explicit media type, so callers needing application/json must set it
            // themselves.
            return new StringContent(JsonUtils.SerializeJson(this));
        }

        /// <summary>
        /// Holds an inner request to be batched
        /// </summary>
        public sealed class BatchInnerRequestContent
        {
            /// <summary>
            /// Get or set the request ID to correlate responses with requests
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }

            /// <summary>
            /// Gets or sets the request's method
            /// </summary>
            [JsonProperty("method")]
            public string Method { get; set; }

            /// <summary>
            /// Gets or sets the request url
            /// </summary>
            [JsonProperty("url")]
            public string Url { get; set; }

            /// <summary>
            /// Gets or sets the request body
            /// </summary>
            [JsonProperty("body")]
            public JToken Body { get; set; }

            /// <summary>
            /// Gets or sets the request headers
            /// </summary>
            [JsonProperty("headers")]
            public IDictionary<string, string> Headers { get; set; }

            /// <summary>
            /// Gets or sets the id to wait for to execute this request
            /// </summary>
            [JsonProperty("dependsOn")]
            public string DependsOn { get; set; }
        }
    }
}
