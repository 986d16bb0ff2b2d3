using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Interface for AZURE settings loader
    /// </summary>
    internal interface IAzureSettingsLoader : ICloudSettingsLoader
    {
        /// <summary>
        /// Создать уникальный идентификатор партнера
        /// </summary>
        Task<string> GetPartnerGuidAsync();

        /// <summary>
        /// Загрузить partner GUID
        /// </summary>
        Task<string> LoadPartnerGuidAsync();
    }
}
