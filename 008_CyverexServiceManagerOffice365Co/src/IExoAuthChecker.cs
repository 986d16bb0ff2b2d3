/*
 * Contract for getting the AuthenticatedExoUser, either by tenant id or by auth token.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IExoAuthChecker
{
    Task<AuthenticatedExoUser> GetAuthenticatedUserAsync(string tenantId);

    Task<AuthenticatedExoUser> GetAuthenticatedUserAsync(AuthToken authToken);
}
