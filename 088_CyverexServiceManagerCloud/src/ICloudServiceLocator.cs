/*
 * Returns the cloud-specific implementation of each service for a type name string, so one caller
 * can work with storage, settings, naming, deployment or resource services for any cloud.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud
{
    internal interface ICloudServiceLocator
    {
        ICloudStorageService GetCloudStorageService(string typeName);
        ICloudSettingsLoader GetCloudSettingsLoader(string typeName);
        ICloudResourceNameGenerator GetCloudResourceNameGenerator(string typeName);
        ICloudSiteDeploymentService GetCloudDeploymentService(string typeName);
        ICloudResourceService GetCloudResourceService(string typeName);

        /// <summary>
        /// Takes a site id instead of a type name and is asynchronous, unlike the other getters.
        /// </summary>
        Task<ICloudAgentManagementService> GetCloudAgentManagementServiceAsync(string siteId);
    }
}
