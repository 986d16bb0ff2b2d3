using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Graph
{
    /// <summary>
    /// Represents a generic Graph response.
    /// </summary>
    public abstract class GraphResponse
    {
        /// <summary>
        /// Gets or sets the HTTP status code of the query.
        /// </summary>
        [JsonProperty("statusCode")]
        public string StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the HTTP headers of the query.
        /// </summary>
        [JsonProperty("responseHeaders")]
        public Dictionary<string, IEnumerable<string>> ResponseHeaders { get; set; }
    }

    /// <summary>
    /// Represents a generic Graph search response.
    /// </summary>
    /// <typeparam name="T">The type of the returned entities.</typeparam>
    public class GraphSearchResponse<T> : GraphResponse
    {
        //
        // This class represents a minimally-prettified object model representation of
        // the search response format.
        //
        // More information: http://www.odata.org/developers/protocols/json-format/#preliminaries
        //

        /// <summary>
        /// Gets or sets the oData metadata.
        /// </summary>
        [JsonProperty("odata.metadata")]
        public string ODataMetadata { get; set; }

        /// <summary>
        /// Gets or sets the oData context.
        /// </summary>
        [JsonProperty("@odata.context")]
        public string ODataContext { get; set; }


        /// <summary>
        /// Gets or sets the oData next link.
        /// </summary>
        [JsonProperty("@odata.nextLink")]
        public string ODataNextLink { get; set; }

        /// <summary>
        /// Gets or sets the oData delta link.
        /// </summary>
        [JsonProperty("@odata.deltaLink")]
        public string ODataDeltaLink { get; set; }

        /// <summary>
        /// Gets or sets the entity values.
        /// </summary>
        [JsonProperty("value")]
        public T[] Values { get; set; }

        /// <summary>
        /// Gets or sets any additional data contained in the response.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> AdditionalData { get; set; }
    }
}
