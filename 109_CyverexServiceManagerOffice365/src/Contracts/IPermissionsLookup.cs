/*
 * Declares per-tenant lookups of a permission scope by name and an app role by id, both under a
 * given resource id.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts
{
    internal interface IPermissionsLookup
    {
        Task<ApplicationPermissionScope> GetPermissionScopeAsync(string tenantId, Guid resourceId, string scope);
        Task<ApplicationRole> GetAppRoleAsync(string tenantId, Guid resourceId, Guid roleId);
    }
}
