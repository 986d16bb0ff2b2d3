using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Plugins.Telemetry
{
    /// <summary>
    /// Telemetry data batch
    /// </summary>
    public class TelemetryBatch
    {
        /// <summary>
        /// The time interval between batches
        /// </summary>
        public int Period { get; set; }

        /// <summary>
        /// The name of the batch
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// All the properties of the batch
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JToken> Items { get; set; }
    }
}
