/*
 * Contract for getting a Graph client for a tenant id asynchronously.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IAzureDirectoryClientFactory
{
    Task<IGraphClient> GetClientAsync(string tenantId);
}
