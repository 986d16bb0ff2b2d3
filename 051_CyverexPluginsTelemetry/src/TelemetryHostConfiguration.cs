using Newtonsoft.Json.Linq;

namespace Cyverex.Plugins.Telemetry
{
    /// <summary>
    /// Telelemetry host configuration
    /// </summary>
    public class TelemetryHostConfiguration
    {
        /// <summary>
        /// ApplicationInsights connection string
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Configuration settings
        /// </summary>
        public JObject Settings { get; set; }

        /// <summary>
        /// Common data
        /// </summary>
        public JObject CommonData { get; set; }

        /// <summary>
        /// Telemetry batches
        /// </summary>
        public TelemetryBatch[] Telemetry { get; set; }
    }
}
