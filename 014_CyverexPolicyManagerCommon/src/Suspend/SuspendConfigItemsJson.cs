/*
 * JSON list of configuration items, each with a Guid id, a name and a description; an absent id
 * reads as Guid.Empty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class SuspendConfigItemJson
    {
        [JsonProperty("id")]
        public System.Guid Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
    }

    public class SuspendConfigItemsJson
    {
        [JsonProperty("configItems")]
        [JsonConverter(typeof(SingleOrArrayWriteConverter<SuspendConfigItemJson>))]
        public List<SuspendConfigItemJson> ConfigItems { get; set; }
    }
}
