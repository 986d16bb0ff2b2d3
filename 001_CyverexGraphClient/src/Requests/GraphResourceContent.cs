using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Class that encapsulates the returned content from different requests on the Graph API
    /// </summary>
    public class GraphResourceContent : GraphContent
    {
        /// <summary>
        /// Each key below is read into a typed member and is excluded from AdditionalData.
        /// </summary>
        private const string ContextName = "@odata.context";
        private const string NextLinkName = "@odata.nextLink";
        private const string ValueName = "value";

        private static readonly string[] KnownTokens;

        /// <summary>
        /// Static constructor for the type.
        /// </summary>
        static GraphResourceContent()
        {
            KnownTokens = new[]
                          {
                              ContextName,
                              NextLinkName,
                              ValueName
                          };

            // Must stay sorted with the same comparer the base class uses for its binary search.
            Array.Sort(KnownTokens, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Constructor for the type.
        /// </summary>
        public GraphResourceContent()
        {
        }

        /// <summary>
        /// Create a new GraphResourceContent from the actual content received from the service
        /// </summary>
        /// <param name="jObject"></param>
        /// <returns>An instance of GraphResourceContent.</returns>
        public static GraphResourceContent Create(JObject jObject)
        {
            // An empty body yields null, so callers must check before reading Value or
            // ODataNextLink.
            if (null == jObject)
            {
                return null;
            }
            var response = new GraphResourceContent();
            // Build fills AdditionalData; the typed members are read here: a collection's items
            // stay JSON objects, and a primitive value becomes a one-item array.
            response.Build(jObject);
            response.ODataContext = (string)jObject[ContextName];
            response.ODataNextLink = (string)jObject[NextLinkName];
            response.Value = jObject[ValueName] is JArray items ? items.Cast<object>().ToArray() : jObject[ValueName] is JValue value ? new[] { value.Value } : null;
            return response;
        }

        /// <summary>
        /// Get the well-known tokens for the resource content root collection.
        /// </summary>
        protected override string[] WellKnownTokens
        {
            get { return KnownTokens; }
        }

        /// <summary>
        /// Gets the @odata.context annotation value in the response
        /// </summary>
        [JsonProperty("@odata.context")]
        public string ODataContext { get; set; }

        /// <summary>
        /// Gets the @odata.nextLink annotation value in the response
        /// </summary>
        [JsonProperty("@odata.nextLink")]
        public string ODataNextLink { get; set; }

        /// <summary>
        /// Gets the value array in the response
        /// </summary>
        [JsonProperty("value")]
        public object[] Value { get; set; }
    }
}
