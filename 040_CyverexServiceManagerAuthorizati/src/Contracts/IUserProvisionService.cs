/*
 * Contract for provisioning a user from an authentication identity, checking a claims principal's
 * account, and resetting cached data for one account id.
 */
using System.Security.Claims;
using Cyverex.ServiceManager.Authentication.Contracts.Models;

namespace Cyverex.ServiceManager.Authorization.Contracts;

using Identity = Cyverex.ServiceManager.Authentication.Contracts.Models.Identity;

public interface IUserProvisionService
{
	Task<bool> TryProvisionUserAsync(Identity identity);

	Task ValidatePrincipalAccountAsync(ClaimsPrincipal principal);

	Task ResetCacheAsync(string accountId);
}
