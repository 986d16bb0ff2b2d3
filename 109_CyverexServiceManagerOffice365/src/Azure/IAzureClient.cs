/*
 * Declares how Azure role access is reached. A factory hands out a client per tenant id, and the
 * client reads, creates, updates and deletes role assignments and reads role definitions. All
 * members are asynchronous and return arrays or single models.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.Azure;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Azure
{
    public interface IAzureClientFactory
    {
        /// <summary>
        /// Callers obtain a client for one tenant here before calling any member of IAzureClient.
        /// </summary>
        Task<IAzureClient> GetClientAsync(string tenantId);
    }

    public interface IAzureClient
    {
        Task<AzureRoleAssignment[]> GetRootRoleAssignmentsAsync();
        Task<AzureRoleAssignment> GetRoleAssignmentAsync(string assignmentId);
        /// <summary>
        /// Takes a single assignment id and returns no value.
        /// </summary>
        Task DeleteRoleAssignmentsAsync(string assignmentId);
        Task<AzureRoleAssignment> UpdateRoleAssignmentsAsync(AzureRoleAssignment assignment);
        Task<AzureRoleAssignment> CreateRoleAssignmentsAsync(AzureRoleAssignment assignment);

        /// <summary>
        /// The management group id is optional and defaults to null when omitted.
        /// </summary>
        Task<AzureRoleAssignment[]> GetGroupRoleAssignmentsAsync(string msgmtGroupId = null);
        Task<AzureRoleAssignment[]> GetPrincipalRoleAssignmentsAsync(string id);
        /// <summary>
        /// Role definitions can be fetched by path, by name, by id, or all at once.
        /// </summary>
        Task<AzureRoleDefinition> GetRoleDefinitionAsync(string path);
        Task<AzureRoleDefinition[]> GetRoleDefinitionsAsync();
        Task<AzureRoleDefinition> GetRoleDefinitionByNameAsync(string name);
        Task<AzureRoleDefinition> GetRoleDefinitionByIdAsync(string id);
    }
}
