/*
 * Adds an AWS VM subnet id to deployment output, read through a custom JSON value converter.
 */
using Cyverex.ServiceManager.Cloud;

namespace Cyverex.ServiceManager.Cloud
{
    public class AwsDeploymentOutput : DeploymentOutput
    {
        [Newtonsoft.Json.JsonConverter(typeof(Cyverex.ServiceManager.Cloud.ParamValueConverter))]
        public string vmSubnetId { get; set; }
    }
}
