namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Deploys, starts, stops and removes Azure recovery sites.
    /// </summary>
    internal interface IAzureDeploymentService : ICloudSiteDeploymentService
    {
    }
}
