/*
 * Declares conversion from an AzureEntity to an entity, and from a GraphObject to a chosen
 * AzureEntity subtype. The target subtype must have a parameterless constructor. It also declares
 * a paired EncodeId and DecodeId method for ids.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Azure
{
    /// <summary>
    /// Provides functionality to convert Azure entities from CloudDirectory models to Entity models.
    /// </summary>
    public interface IAzureEntityConverter
    {
        Task<entity> ConvertAzureEntityAsync(string tenantId, AzureEntity azureEntity);
        Task<T> ConvertEntityAsync<T>(string tenantId, GraphObject entity) where T : AzureEntity, new();
        string EncodeId(string nativeId);
        string DecodeId(string encodedId);
    }
}
