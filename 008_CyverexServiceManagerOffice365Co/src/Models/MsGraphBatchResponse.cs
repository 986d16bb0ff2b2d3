/*
 * Binds the JSON "responses" array of a batch reply to BatchResponseItem entries via
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    public class MsGraphBatchResponse
    {
        [JsonProperty("responses")]
        public IEnumerable<BatchResponseItem> Responses { get; set; }
    }
}
