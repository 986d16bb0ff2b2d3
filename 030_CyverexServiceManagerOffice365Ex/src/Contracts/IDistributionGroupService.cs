/*
 * Declares asynchronous distribution-group operations, each scoped by a tenant id: adding and
 * removing members by group and member id, reading, creating from a GraphObject, updating and
 * deleting.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public interface IDistributionGroupService
    {
        Task AddMemberAsync(string tenantId, string groupId, string memberId);

        Task RemoveMemberAsync(string tenantId, string groupId, string memberId);

        Task<DistributionGroup> GetAsync(string tenantId, string groupId);

        Task<DistributionGroup> CreateAsync(string tenantId, GraphObject group);

        /// <summary>
        /// Both update methods take the group as a GraphObject and return a sequence of strings,
        /// with separate methods for distribution and unified groups.
        /// </summary>
        Task<IEnumerable<string>> UpdateDistributionGroupAsync(string tenantId, string groupId, GraphObject group);

        Task<IEnumerable<string>> UpdateUnifiedGroupAsync(string tenantId, string groupId, GraphObject group);

        Task DeleteAsync(string tenantId, string groupId);
    }
}
