/*
 * Checks connection credentials against a tenant. ValidateAsync gives an overall result and checks
 * consent unless told not to. The other methods test Azure or Exchange sign-in, try app
 * permissions bounded by minimum-success and maximum-attempt counts, and acquire a token with
 * retries.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IOfficeCredentialsValidator
{
	Task<CredentialsValidationResult> ValidateAsync(connectionCredential azureCredential, string tenant, bool checkConsent = true);
	Task<AuthenticatedAzureUser> CheckAzureAsync(GraphObject credential);
	Task<AuthenticatedExoUser> CheckExoAsync(GraphObject credential);
	Task<IEnumerable<PermisionCheckResult>> CheckPermissionsAsync(GraphObject credential, string tenant, appPermission[] permissions, int minSuccessAttempts, int maxAttempts);
	Task<AuthToken> AcquireTokenWithRetryAsync(connectionCredential credential, string tenant, string clientId, string resource);
}
