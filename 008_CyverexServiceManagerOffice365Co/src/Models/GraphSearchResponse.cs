using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// One page of an OData collection answer: the entities, the links to the next page and to the delta, and any
    /// other annotation of the page.
    /// </summary>
    public class GraphSearchResponse<T>
    {
        [JsonProperty("@odata.context")]
        public string ODataContext { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string ODataNextLink { get; set; }

        [JsonProperty("@odata.deltaLink")]
        public string ODataDeltaLink { get; set; }

        [JsonProperty("value")]
        public T[] Values { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }
}
