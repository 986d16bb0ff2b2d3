using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The body of a JSON batch request ("$batch").
    /// </summary>
    public class MsGraphBatchRequest
    {
        [JsonProperty("requests")]
        public IEnumerable<BatchRequestItem> Requests { get; set; }
    }
}
