/*
 * Maps an OData response whose "value" holds a single item, keeping unmapped properties in
 * MoreData.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Graph;

public class ValueResponse<T>
{
    [JsonProperty("@odata.context")]
    public string ODataContext { get; set; }

    [JsonProperty("value")]
    public T? Value { get; set; }

    [JsonExtensionData]
    public Dictionary<string, object> MoreData { get; set; }
}
