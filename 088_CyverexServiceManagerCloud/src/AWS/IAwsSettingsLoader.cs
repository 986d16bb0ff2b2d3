using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    /// <summary>
    /// Supplies the image-selection settings used by AwsVMImageMapper.
    /// </summary>
    internal interface IAwsSettingsLoader
    {
        Task<VMSettings> LoadVMSettingsAsync();
    }
}
