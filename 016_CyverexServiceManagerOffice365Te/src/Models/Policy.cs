using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    /// <summary>
    /// Base shape for policy payloads; settings without a matching property are kept rather than
    /// dropped.
    /// </summary>
    public class Policy
    {
        [JsonProperty("identity")]
        public string Identity { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets data items that are not represented directly by a defined member.
        /// </summary>
        /// <value>The dynamic object providing access to the data.</value>
        [JsonExtensionData]
        public Dictionary<string, object> Data { get; set; }
    }
}
