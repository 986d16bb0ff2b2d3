/*
 * Contract for finding the authenticated Azure user from a token, a Graph client or a tenant, and
 * for validating MFA credentials and tokens for an account.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IAzureAuthChecker
{
    Task<AuthenticatedAzureUser> GetAuthenticatedUserAsync(AuthToken token);

    Task ValidateCredentialMfaAsync(string tenantName, string account, string password);

    Task ValidateTokenAsync(AuthToken token, string account, string clientId);

    Task<AuthenticatedAzureUser> GetAuthenticatedUserAsync(IGraphClient client);

    Task<AuthenticatedAzureUser> GetAuthenticatedUserAsync(string tenantId, string serviceId = "ac560269-2c17-4bac-81e0-376644cf5f99");
}
