/*
 * Intercepts get, search, create, update and delete requests for Azure role assignments and
 * definitions, and answers them through an Azure client built per tenant id by the client factory.
 * Raw Azure objects are turned into schema GraphObjects by the entity converter, and request keys
 * are decoded back to Azure ids by the same converter. Search returns the root role assignments
 * plus the definitions matching the tenant's "User Access Administrator" role, whose id is cached
 * per tenant. After an action runs, the tenant's Azure resource administrator navigations are
 * hidden from admin portal clients.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Azure;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Policies
{
    /// <summary>
    /// Represents a policy that applies to Azure Active Directory roles.
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Policy.Contracts.Policy" />
    internal sealed class AzureRolesPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Display name looked up per tenant by GetAdminRoleAsync; its definition id selects which
        /// role definitions join search results.
        /// </summary>
        private const string FilteredRole = "User Access Administrator";

        private readonly IEdmEntityType roleType;
        private readonly IEdmEntityType roleDefType;
        private readonly IEdmEntityType tenantType;
        private readonly IAzureClientFactory azureClientFactory;
        /// <summary>
        /// Per-tenant cache of the admin role definition id, keyed by tenant id; the value may be
        /// null when the tenant has no such definition.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> roleIds;
        private readonly IAzureEntityConverter entityConverter;

        #region Constructor

        public AzureRolesPolicy(
            ILog logger,
            ISchema schema,
            IAzureEntityConverter entityConverter,
            IAzureClientFactory azureClientFactory)
            : base(logger, Policy.Contracts.PolicyType.Policy, Policy.Contracts.BuiltinPolicyId.AzureRoles)
        {
            // Schema types are resolved once here and compared by reference or IsKindOf in every
            // request handler.
            this.roleIds = new ConcurrentDictionary<string, string>();
            this.roleType = schema.GetEntityType("cyverex.azureRM.azureRoleAssignment");
            this.roleDefType = schema.GetEntityType("cyverex.azureRM.azureRoleDefinition");
            this.tenantType = schema.GetEntityType("microsoft.graph.msGraphTenant");

            this.azureClientFactory = azureClientFactory;
            this.entityConverter = entityConverter;
        }

        #endregion

        #region Public methods

        /// <inheritdoc/>
        public override async Task PreGetAsync(GetObjectRequest request)
        {
            // request.Id is used as the tenant id for the client, and request.Key as the encoded
            // assignment id.
            await base.PreGetAsync(request);
            var client = await azureClientFactory.GetClientAsync(request.Id);

            // Override the output object
            request.OverrideResult(
                _ => GetRoleAsync(client, request.Id, request.Key));
        }

        /// <inheritdoc/>
        public override async Task PreSearchAsync(SearchRequest request)
        {
            await base.PreSearchAsync(request);
            // If any request in the batch targets the tenant type or a type derived from it, this
            // policy leaves the whole search untouched.
            if (request.GetAllRequests().InAny(r => r.EntityType is not null &&
                (r.EntityType == this.tenantType || r.EntityType.IsKindOf(this.tenantType))))
                return;

            // The interceptor's return value is discarded; only its effect on the request for the
            // two role types is needed before results are built.
            _ = await RoleIdFilterInterceptor.InterceptForAsync(request, new[]
            {
                this.roleType,
                this.roleDefType
            });

            // A failure here is reported as a warning on the request's action messages and then
            // rethrown, so the search fails.
            var azureRoles = await this.GetRolesAsync(
                request.Id,
                request.GetActionMessages());

            // Assignments and definitions are merged as AzureEntity so one converter call handles
            // both kinds.
            var result = azureRoles.Select(role => (AzureEntity)role);

            var azureDefs = await this.GetRoleDefintionsAsync(request.Id);
            // Resolved after the definitions list; served from the roleIds cache after the first
            // call for a tenant.
            var adminRole = await GetAdminRoleAsync(request.Id);

            // Only role definitions whose id ends with the tenant's admin role id are added to the
            // assignments. adminRole can be null when no definition with that name exists, and
            // then no definition is added.
            result = result.Concat(
                azureDefs.Where(role => adminRole is not null && role.id.EndsWith(adminRole))
                .Select(role => (AzureEntity)role));

            // Conversion, optional filtering and the result override all happen here, so the
            // merged sequence is enumerated only there.
            await this.ProcessSearchResultAsync(request, result);
        }

        /// <inheritdoc/>
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            await base.PreModifyAsync(request);

            // Only update requests are handled; other modify requests pass through with just the
            // base behaviour.
            if (request as UpdateEntityRequest is not null and var updateRequest)
            {
                var client = await azureClientFactory.GetClientAsync(request.Id);

                // Original is preferred to avoid a round trip; otherwise the assignment is fetched
                // and converted, which throws NotFoundException if it no longer exists.
                var existing = (updateRequest.Original is not null) ?
                    updateRequest.Original : await GetRoleAsync(client, request.Id, request.Key);

                // The id read from the converted object is decoded back to an Azure id, and the
                // synchronous client call is moved to the thread pool.
                var role = await Task.Run(() => client.GetRoleAssignment(entityConverter.DecodeId((string)existing.Get(SchemaConstants.Id))));

                // The update's result becomes the assignment as reread from Azure, converted under
                // the request's tenant id.
                updateRequest.OverrideResult(async () => await entityConverter.ConvertAzureEntityAsync(request.Id, role));
            }
        }

        /// <inheritdoc/>
        public override async Task PreCreateAsync(CreateRequest request)
        {
            await base.PreCreateAsync(request);

            // The tenant comes from the entity's TenantId property rather than request.Id, so the
            // client matches the tenant named in the new object.
            var tenantId = (string)request.Entity.Get(SchemaConstants.TenantId);
            // Creation runs for role assignment types only, never for tenant types. The role
            // definition id and principal id are always read through the role assignment schema.
            if (TypeExtensions.IsKindOf(request.EntityType, this.roleType))
            {
                // Create the role assignment
                var client = await azureClientFactory.GetClientAsync(tenantId);

                // Role definition id and principal id are read as strings; a missing property
                // yields whatever Get returns for it, cast to string.
                var role = await Task.Run(() => client.CreateRoleAssignment(
                    (string)request.Entity.Get(this.roleType.FindProperty(SchemaTypeId.RoleDefinitionId)),
                     (string)request.Entity.Get(this.roleType.FindProperty(SchemaTypeId.PrincipalId))));

                // Conversion is deferred until the result is requested, using the same tenant id
                // that created the assignment.
                request.OverrideResult(async () => await entityConverter.ConvertAzureEntityAsync(tenantId, role));
            }
        }

        /// <inheritdoc/>
        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            await base.PreDeleteAsync(request);

            // As in the get path, request.Id selects the tenant client and request.Key holds the
            // encoded assignment id.
            var client = await azureClientFactory.GetClientAsync(request.Id);

            // Remove the role assignment
            await Task.Run(() => client.DeleteRoleAssignment(this.entityConverter.DecodeId(request.Key)));
        }

        /// <inheritdoc/>
        public override Task PostExecuteAsync(ActionRequest request)
        {
            // We don't want to expose the ARM tenant administrators
            // in the administrators collections because they don't
            // grant access to the tenant per se.
            if (request.Action.Equals("effectiveNavigationProperties", StringComparison.OrdinalIgnoreCase) &&
                request.GetResponse().Result is IEnumerable<navigationDescriptor> navigations &&
                navigations.Any())
            {
                // Instead of removing the navigation property
                // from the response list, we change the expand
                // and navigation orders to zero.
                if (request.EntityType == this.tenantType &&
                    request.IsAdminPortalClient())
                {
                    // For admin portal, we hide azure
                    // tenant resource admin navigations
                    foreach (var nav in navigations.Where(d => d.name.Equals("azureResourcesAdministrators")))
                    {
                        // Zero orders keep the descriptor in the response but hide it; for example
                        // a descriptor with expandOrder 3 and navigationOrder 5 ends with both set
                        // to 0.
                        nav.expandOrder = 0;
                        nav.navigationOrder = 0;
                    }
                }
            }

            // The response is changed in place, so no new result is produced.
            return Task.CompletedTask;
        }

        #endregion

        #region Private methods

        private async Task<IEnumerable<AzureRoleAssignment>> GetRolesAsync(string tenantId, IActionMessages? actionMessages)
        {
            try
            {
                // The inner await gets the tenant's client and the outer await gets its root-level
                // role assignments.
                return (await (await this.azureClientFactory.GetClientAsync(tenantId)).GetRootRoleAssignmentsAsync());
            }
            catch (Exception error)
            {
                // Without action messages the error is only rethrown, with no warning recorded.
                if (actionMessages is not null)
                    await actionMessages.ReportWarningAsync(Messages.Azure_RolesSearchFailed.SafeFormat(error.Message));

                throw;
            }
        }

        private async Task<IEnumerable<AzureRoleDefinition>> GetRoleDefintionsAsync(
            string tenantId)
        {
            try
            {
                return (await (await azureClientFactory.GetClientAsync(tenantId)).GetRoleDefinitionsAsync());
            }
            catch (Exception error)
            {
                // Definition failures are logged instead of being reported to the caller's
                // messages, then rethrown.
                this.logger.Warn("Failed to enum Azure role definitions", error);
                throw;
            }
        }

        private async Task<IEnumerable<AzureRoleAssignment>> GetPrincipalRolesAsync(string tenantId, string principalId)
        {
            return await (await azureClientFactory.GetClientAsync(tenantId)).GetPrincipalRoleAssignmentsAsync(principalId);
        }

        private async Task<GraphObject> GetRoleAsync(
            string tenantId, string roleId)
        {
            var client = await azureClientFactory.GetClientAsync(tenantId);
            return await this.GetRoleAsync(client, tenantId, roleId);
        }

        private async Task<GraphObject> GetRoleAsync(
            IAzureClient client, string tenantId, string roleId)
        {
            var assignment = await client.GetRoleAssignmentAsync(this.entityConverter.DecodeId(roleId));
            // A missing assignment surfaces as NotFoundException rather than a null result.
            if (assignment is null)
            {
                throw new NotFoundException();
            }

            return await this.entityConverter.ConvertAzureEntityAsync(tenantId, assignment);
        }

        private async Task<GraphObject> GetRoleDefAsync(
            string tenantId, string roleId)
        {
            var client = await azureClientFactory.GetClientAsync(tenantId);
            var role = await client.GetRoleDefinitionByIdAsync(this.entityConverter.DecodeId(roleId));
            if (role is null)
            {
                throw new NotFoundException();
            }

            return await this.entityConverter.ConvertAzureEntityAsync(tenantId, role);
        }

        private async Task<string?> GetAdminRoleAsync(string tenantId)
        {
            // Cache hits, including a cached null, skip the Azure lookup entirely.
            if (this.roleIds.TryGetValue(tenantId, out var roleId))
                return roleId;

            var role = await (await azureClientFactory.GetClientAsync(tenantId)).GetRoleDefinitionByNameAsync(FilteredRole);
            // Under concurrent callers for the same tenant both may query Azure, but GetOrAdd
            // keeps whichever value was stored first and returns it to both.
            return this.roleIds.GetOrAdd(tenantId, role?.id);
        }

        private async Task ProcessSearchResultAsync(
            SearchRequest request,
            IEnumerable<AzureEntity> entities)
        {
            // Filtering applies only to LINQ requests whose entity type, or filtered property's
            // owning type, is a role definition type.
            var linqRequest = request as ILinqRequest;
            var result = new List<GraphObject>();

            // Apply client filtering for role definitions
            // if multiple objects are enum'ed for users
            // which wouldn't work (e.g. for Guest Users)
            if (linqRequest is not null && (linqRequest.EntityType!.IsKindOf(roleDefType) ||
                (linqRequest.PropertyFilter is not null && linqRequest.PropertyFilter.Property.SchemaObject.Parent!.IsKindOf(roleDefType))))
            {
                foreach (var entity in entities)
                {
                    // Each entity is converted before matching, because the match reads the
                    // converted object's properties.
                    var obj = await entityConverter.ConvertAzureEntityAsync(request.Id, entity);

                    // Check for match
                    var entityRequest = request as EntityRequest;
                    if (entityRequest is not null && entityRequest.Expression is not null)
                    {
                        // Only role definitions get RoleDefinitionId as the key to compare; for
                        // other entities the key stays the empty string.
                        var prop = "";

                        // Propname
                        if (entity is AzureRoleDefinition)
                            prop = SchemaPropertyName.RoleDefinitionId;

                        // Do match test
                        if ((obj as IDictionary<string, object?>)!.TryGetValue(prop, out var value))
                            if (string.Equals((string)value!, PropertyToEvaluate(entityRequest.Expression)))
                            {
                                // Kept only when the converted property value equals, as an
                                // ordinal string comparison, the value PropertyToEvaluate extracts
                                // from the expression.
                                result.Add(obj);
                            }
                    }
                    else
                        result.Add(obj);
                }
            }
            else
            {
                // Non-definition searches convert every entity with no filtering, preserving input
                // order.
                foreach (var entity in entities)
                {
                    result.Add(
                        await entityConverter.ConvertAzureEntityAsync(
                            request.Id,
                            entity));
                }
            }

            // The final list replaces the search result, even when it is empty.
            request.OverrideResult(result);
        }

        private bool IsTenantRequest(Request request)
        {
            return request.EntityType == this.tenantType;
        }

        #endregion
    }
}
