/*
 * Converts a deployment's outputs into a DeploymentOutput. The input can be a recovery site's
 * stored result text, that text directly, or an Azure fluent IDeployment. The string forms rely on
 * the ParamValueConverter attributes to unwrap each "value" entry.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Microsoft.Azure.Management.ResourceManager.Fluent;

namespace Cyverex.ServiceManager.Cloud
{
    public static class RecoverySiteExtention
    {
        public static DeploymentOutput GetDeploymentOutput(this cloudRecoverySite site)
        {
            // A null site, or a site with no stored result, yields null instead of an exception.
            var output = site?.deploymentResult;
            if (output == null)
            {
                return null;
            }

            return GetDeploymentOutput(output);
        }

        public static DeploymentOutput GetDeploymentOutput(this string output)
        {
            return GetDeploymentOutput<DeploymentOutput>(output);
        }

        public static T GetDeploymentOutput<T>(this string output)
            where T:DeploymentOutput
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(output);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static DeploymentOutput GetDeploymentOutput(this IDeployment deployment)
        {
            // Outputs that are missing, or that are not a JSON object, yield null.
            if (deployment?.Outputs is JObject obj)
            {
                return obj.ToObject<DeploymentOutput>();
            }

            return null;
        }
    }
}
