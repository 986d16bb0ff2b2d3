/*
 * Produces IGraphClient instances by tenant id, optionally with endpoint, service type and extra
 * base URL, or from user credentials or an AuthToken; only tenant-based overloads are
 * asynchronous.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IGraphClientFactory
{
	Task<IGraphClient> GetClientAsync(string tenantId);
	IGraphClient GetMsGraphClient(string userName, string password, string tenant);
	IGraphClient GetMsGraphClient(AuthToken token);
	Task<IGraphClient> GetClientAsync(string tenantId, GraphEndpoint endpoint, serviceType serviceType, string additionaBaseUrl = null);
}
