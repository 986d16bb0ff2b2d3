using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    /// <summary>
    /// Интерфейс для получения настроек в AWS
    /// </summary>
    internal partial interface IAwsSettingsLoader : ICloudSettingsLoader
    {
        /// <summary>
        /// Получить настройки VM для AWS
        /// </summary>
        /// <returns>Настройки VM для AWS</returns>
        Task<AwsVMSettings> GetAwsVMSettingsAsync();
    }
}
