/*
 * Declares two asynchronous ways to obtain an IGraphClient: one from a tenant id, one from an
 * IRequestPath.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public interface IExchangeClientFactory
    {
        Task<IGraphClient> GetClientAsync(string tenantId);

        Task<IGraphClient> GetClientAsync(IRequestPath requestPath);
    }
}
