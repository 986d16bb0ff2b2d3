/*
 * Declares lookups that resolve users, groups, admin units, roles and principals by filter, id or
 * UPN, either from stored last states or live from a system or tenant. The optional props lists
 * name the properties to read.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IAuditIdentityLookup
    {
        Task<IEnumerable<GraphObject>> ReadLastStatesAsync(string objectType, string filter, params string[] props);
        Task<IEnumerable<GraphObject>> ReadUserLastStatesAsync(string filter, params string[] props);
        Task<GraphObject> ReadAdminUnitLastStateAsync(string filter, params string[] props);
        Task<GraphObject> ReadUserByUpnAsync(string upn, string systemId);
        Task<GraphObject> ReadUserByIdAsync(Guid id, string systemId);
        
        /// <summary>
        /// The two ReadLastStateAsync overloads differ only by the systemId argument, which scopes
        /// the lookup to one system.
        /// </summary>
        Task<GraphObject> ReadLastStateAsync(string objectType, string filter);
        Task<GraphObject> ReadLastStateByIdAsync(string objectType, string id, params string[] props);
        Task<GraphObject> ReadLastStateAsync(string objectType, string filter, string systemId);
        Task<GraphObject> ReadLiveUserAsync(string systemId, string filter);
        
        Task<GraphObject> ReadLivePrincipalAsync(string systemId, string filter);
        Task<GraphObject> ReadGroupByIdAsync(Guid id, string systemId);
        Task<GraphObject> ReadLiveGroupAsync(string systemId, string filter);
        Task<GraphObject> ReadLiveRoleAsync(string tenantId, string id, params string[] props);
        /// <summary>
        /// The ids are a params array, so one call can pass more than one identifier for the same
        /// principal lookup.
        /// </summary>
        Task<GraphObject> GetPrincipalAsync(string tenantId, params string[] ids);
    }
}
