/*
 * Turns a recovery site's stored JSON deployment result, or a live Azure deployment's outputs,
 * into a DeploymentOutput object.
 */
using Cyverex.ServiceManager.Cloud;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions
{
    public static class RecoverySiteExtention
    {
        public static DeploymentOutput GetDeploymentOutput(this azureRecoverySite site)
        {
            // A null site or a null stored result gives null, so nothing is parsed.
            return site?.deploymentResult == null
                ? null
                : JsonConvert.DeserializeObject<DeploymentOutput>(site.deploymentResult);
        }

        public static DeploymentOutput GetDeploymentOutput(this IDeployment deployment)
        {
            // Outputs that are null or not a JObject also give null.
            return (deployment?.Outputs as JObject)?.ToObject<DeploymentOutput>();
        }
    }
}
