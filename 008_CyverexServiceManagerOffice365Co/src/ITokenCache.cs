/*
 * Returns tokens for a credential, resource and client id, using acquireToken to fetch one, and
 * raises TokenUpdated.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface ITokenCache
{
	Task<AuthToken> GetTokenAsync(string credentialId, string resource, string clientId, Func<Task<AuthTokenInfo>> acquireToken);
	event EventHandler<TokenCacheEventArgs> TokenUpdated;
}
