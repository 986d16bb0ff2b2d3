/*
 * Carries the parameters for an Azure deployment: a resource prefix, VM descriptors, region,
 * network ranges, admin credentials and access switches. As in DeploymentOutput, each property is
 * serialized through ParamValueConverter. The two bool switches default to false, and their names
 * match the deployBastion and deployVmPublicIp flags on azureRecoverySite.
 */
using Cyverex.ServiceManager.ForestRecovery;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class DeploymentParams
    {
        [JsonConverter(typeof(ParamValueConverter))]
        public string? uniqueResourcePrefix { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public VMDescriptor[]? virtualMachines { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string? region { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string? vnetIpRange { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public bool deployBastion { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string? subnetDefaultIpRange { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string? subnetBastionIpRange { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string? adminUserName { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string? adminPassword { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public bool deployVmPublicIp { get; set; }
    }
}
