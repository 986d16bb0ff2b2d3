/*
 * Contract for checking and granting an application's consent in a tenant, and for listing the
 * minimum, admin, missing and detailed permissions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IConsentService
{
    Task<ConsentCheckResult> CheckConsentAsync(AuthToken authToken);

    Task<appPermission[]> GetMissingPermissionsAsync(string tenantId);

    Task<appPermission[]> GetMinimumPermissionsAsync();

    Task<appPermission[]> GetAdminPermissionsAsync();

    /// <summary>
    /// Sign-in grants and missing grants each come in two forms, keyed by tenant id or by auth
    /// token, and each returns an appPermission array.
    /// </summary>
    Task<appPermission[]> GrantSigninPermissionsAsync(string tenantId);

    Task<appPermission[]> GrantSigninPermissionsAsync(AuthToken authToken);

    Task<appPermission[]> GrantMissingPermissionsAsync(string tenantId);

    Task<appPermission[]> GrantMissingPermissionsAsync(AuthToken authToken);

    Task<IEnumerable<appPermissionDetails>> GetPermissionDetailsAsync(string tenantId, string apiPrincipalId, IEnumerable<string> names);
}
