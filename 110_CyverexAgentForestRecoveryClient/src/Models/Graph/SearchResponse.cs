/*
 * Maps a paged OData JSON response with Newtonsoft.Json: items come from "value", next and delta
 * links are exposed, and unmapped properties land in MoreData.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Graph;

public class SearchResponse<T>
    where T : class
{
    [JsonProperty("odata.metadata")]
    public string ODataMetadata { get; set; }

    [JsonProperty("@odata.context")]
    public string ODataContext { get; set; }

    [JsonProperty("@odata.nextLink")]
    public string ODataNextLink { get; set; }

    [JsonProperty("@odata.deltaLink")]
    public string ODataDeltaLink { get; set; }

    [JsonProperty("value")]
    public T[] Values { get; set; }

    [JsonExtensionData]
    public Dictionary<string, object> MoreData { get; set; }
}
