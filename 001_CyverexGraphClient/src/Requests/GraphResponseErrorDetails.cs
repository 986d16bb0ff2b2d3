using System;
using Newtonsoft.Json;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Inner details of an error
    /// </summary>
    public sealed class GraphResponseErrorDetails
    {
        /// <summary>
        /// Gets or sets the request id
        /// </summary>
        [JsonProperty("request-id")]
        public string RequestId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the date the error was originally generated.
        /// </summary>
        [JsonProperty("date")]
        public DateTimeOffset? Date
        {
            // Null when the error details omit a date.
            get;
            set;
        }
    }
}
