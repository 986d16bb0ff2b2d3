/*
 * Holds values read from an Azure deployment's output: storage account details, VM names, a
 * binaries share and relay connection data. Every property goes through ParamValueConverter, so
 * each JSON value takes whatever form that converter reads and writes rather than a plain string
 * or array.
 */
using Cyverex.ServiceManager.ForestRecovery;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class DeploymentOutput
    {
        [JsonConverter(typeof(ParamValueConverter))]
        public string? storageAccountName { get; set; }

        [JsonConverter(typeof(ParamValueConverter))]
        public string[]? virtualMachines { get; set; }
        
        [JsonConverter(typeof(ParamValueConverter))]
        public string? binariesShareUrl { get; set; }
        
        [JsonConverter(typeof(ParamValueConverter))]
        public string? binariesCanonicalizedResource { get; set; }

        [JsonConverter(typeof(ParamValueConverter))]
        public string? storageAccountKey { get; set; }
        
        [JsonConverter(typeof(ParamValueConverter))]
        public string? relayConnectionEndpoint { get; set; }

        [JsonConverter(typeof(ParamValueConverter))]
        public string? relayConnectionString { get; set; }
    }
}
