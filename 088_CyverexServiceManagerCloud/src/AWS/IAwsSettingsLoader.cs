/*
 * Declares the asynchronous source of the VM image-mapping settings.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    internal partial interface IAwsSettingsLoader
    {
        Task<VMSettings> LoadVMSettingsAsync();
    }
}
