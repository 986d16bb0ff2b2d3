using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Class handling the process of creating a new object.
    /// </summary>
    public class RoleManagementCreationHandler : DefaultCreationHandler
    {
        private readonly IAwaiter _awaiter;
        private readonly IEdmEntityType _unifiedRoleDefinitionType;
        private readonly TimeSpan AwaitCreatedRoleDuration = TimeSpan.FromMinutes(20);
        private readonly TimeSpan AwaitCreatedRoleRequestPeriod = TimeSpan.FromSeconds(15);
        private readonly ITenantService _tenantService;
        /// <summary>
        /// Creates an instance of the RoleManagementCreationHandler.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="entityAdapter">The EntityAdapter service.</param>
        /// <param name="requestService">The request service in use.</param>
        /// <param name="lastStateWriter">The last state writer service in use.</param>
        /// <param name="lastStateReader">The last state reader service in use.</param>
        public RoleManagementCreationHandler(
            ILiveEntityReader liveEntityReader,
            IEntityAdapter entityAdapter,
            IRequestService requestService,
            ILastStateWriter lastStateWriter,
            ILastStateReader lastStateReader,
            IAwaiter awaiter,
            ISchema schema, 
            ITenantService tenantService, 
            IRestoreTracker restoreTracker,
            ILog logger)
            : base(liveEntityReader, entityAdapter, requestService, lastStateWriter, lastStateReader, restoreTracker, logger)
        {
            _awaiter = awaiter;
            _tenantService = tenantService;
            _unifiedRoleDefinitionType = schema.GetEntityType("microsoft.graph.unifiedRoleDefinition");
        }

        /// <inheritdoc/>
        public override async Task<ProtectedObject> CreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            // The type is compared by reference with the schema's unifiedRoleDefinition entity,
            // which was resolved once in the constructor.
            if (target.ObjectType != _unifiedRoleDefinitionType)
            {
                // We let the next handler to do the work
                return null;
            }

            var result = await base.CreateAsync(target, entityUpdate, context);

            // Graph Graph API for roleManagement returns success even if it's not created yet.
            // This is because roleManagement objects are distributed around the azure systems
            // and the data is replicated among them, so there's a gap small or big depending on the case
            // where the role is not created in the system we execute our query.
            await _awaiter.WaitForObjectAsync(async () => await GetCreatedRoleWithLegacyApi(result.Live), AwaitCreatedRoleDuration, AwaitCreatedRoleRequestPeriod , context.ActionContext.CancellationToken);
     
            return new ProtectedObject(result.Live, result.LastState, ObjectAccessResult.Recreated);
        }

        private async Task<GraphObject> GetCreatedRoleWithLegacyApi(GraphObject item) 
        {

            // Get PIM enablement status
            string tenantId = item.GetManagedSystemId();
            // templateId is preferred over id when it is present.
            string id = item.Get<string>("templateId") ?? item.GetId();//Id or TemplatedId depending on built-in or custom roles
            // When PIM is enabled, the role must first appear through the privilegedAccess API,
            // and the id that API returns is then used for the roleManagement lookup.
            if (await _tenantService.IsPIMEnabledAsync(tenantId))
            {
                logger.Info($"PIM is enabeld in tenant {tenantId}. Trying to get role {id} with legacy API");

                // Single quotes are doubled to escape the OData string literal. For example, a'b
                // becomes a''b.
                var legacyApiResponse = await requestService.SearchFirstAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "privilegedAccess/aadRoles/resources", tenantId, "roleDefinitions")
                    , new[] { "id" }, new[] { new FilterOption($"templateId eq '{id?.Replace("'", "''")}'")});

                var legacyId = legacyApiResponse?.GetId();

                if (string.IsNullOrEmpty(legacyId))
                {
                    logger.Info($"Role {id} in tenant {tenantId} not returned with legacy API. Not created yet.");
                    // This exception tells the awaiter to keep polling.
                    throw new NotFoundException();
                }
                else
                {
                    logger.Info($"Created store role {id} in tenant {tenantId} returned with legacy API, with platformId {legacyId}");

                    id = legacyId;
                }
            }
            else
            {
                logger.Info($"PIM is not enabeld in tenant {tenantId}. Using returned templateId");
            }

            return await requestService.GetAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "roleManagement/directory/roleDefinitions", id), new[] { "id" });

        }

}
}
