/*
 * Asynchronously supplies VM settings, a deployment template string and default site settings for
 * one cloud.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud
{
    internal interface ICloudSettingsLoader
    {
        Task<VMSettings> LoadVMSettingsAsync();

        Task<string> LoadDeploymentTemplateAsync();

        Task<IDefaultSiteSettings> GetDefaultSiteSetting();
    }
}
