/*
 * Gets an AuthToken by tenant id and service type, or by credential id and tenant name, each with
 * a resource and client id.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface ITokenService
{
	Task<AuthToken> GetTokenAsync(string tenantId, string resourceId, string clientId, serviceType type);
	Task<AuthToken> GetTokenAsync(string credentialId, string tenantName, string resourceId, string clientId);
}
