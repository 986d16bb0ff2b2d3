/*
 * Intercepts read requests whose path runs through a roleManagement navigation segment and adds
 * role-assignment data that Graph does not return directly. The pre-hooks rewrite attribute
 * selections so that link attributes are expanded. They also clear paging for role-definition
 * searches and answer virtual navigation properties (parent schedule, parent request, assignment
 * collections) with their own reads through the request service. The post-hooks fill the active
 * and eligible assignment lists on role definitions: bulk batch reads for searches, and one search
 * per list for single gets. Both paths attach the matching schedule request to each assignment,
 * then flatten it into roleAssignmentDetails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using MoreLinq;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Office365.Policies
{
    /// <summary>
    /// Runs as a request policy under the built-in role-management id; every hook checks the
    /// request's entity type against the types resolved in the constructor before doing anything.
    /// </summary>
    sealed class RoleManagementPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Held only to confirm in IsRoleManagementPath that a segment named roleManagement also
        /// has this EDM type.
        /// </summary>
        private readonly IEdmType _roleManagementType;
        /// <summary>
        /// The entity types below are resolved once from the schema. They are compared with ==
        /// against request types and declaring types, which for interface references is reference
        /// equality, so matches rely on the schema handing out the same instances.
        /// </summary>
        private readonly IEdmEntityType _unifiedRoleDefinitionType;
        private readonly IEdmEntityType _unifiedRoleEligibilityScheduleInstanceType;
        private readonly IEdmEntityType _unifiedRoleAssignmentScheduleInstanceType;
        private readonly IEdmEntityType _unifiedRoleEligibilityScheduleType;
        private readonly IEdmEntityType _unifiedRoleAssignmentScheduleType;
        private readonly IEdmEntityType _unifiedRoleEligibilityScheduleRequestType;
        private readonly IEdmEntityType _unifiedRoleAssignmentScheduleRequestType;
        private readonly IEdmEntityType _directoryObjectType;
        private readonly IEdmEntityType _unifiedRoleAssignmentType;
        /// <summary>
        /// Performs every Graph read this policy issues for virtual properties, schedule requests
        /// and per-role assignment lists.
        /// </summary>
        private readonly IRequestService _requestService;
        /// <summary>
        /// Maps a role key from the request path or a role object back to the role id used in
        /// assignment filters.
        /// </summary>
        private readonly IRolePathTranslatorHandler _pathTranslator;
        private readonly ICacheService _cacheService;
        private readonly ITenantService _tenantService;
        /// <summary>
        /// Source of the batch reader used when assignment lists are filled for a whole page of
        /// role definitions.
        /// </summary>
        private readonly IReaderFactory _readerFactory;

        public RoleManagementPolicy(
            IRequestService requestService,
            IRolePathTranslatorHandler pathTranslator,
            ICacheService cacheService,
            ITenantService tenantService,
            IReaderFactory readerFactory,
            ILog logger,
            ISchema schema
        )
            : base(logger, PolicyType.Request, Policy.Contracts.BuiltinPolicyId.RoleManagement)
        {
            _requestService = requestService;
            _pathTranslator = pathTranslator;
            _cacheService = cacheService;
            _tenantService = tenantService;
            _readerFactory = readerFactory;
            // Types are looked up by their fully qualified Graph names.
            _unifiedRoleDefinitionType = schema.GetEntityType("microsoft.graph.unifiedRoleDefinition");
            _unifiedRoleEligibilityScheduleInstanceType = schema.GetEntityType("microsoft.graph.unifiedRoleEligibilityScheduleInstance");
            _unifiedRoleAssignmentScheduleInstanceType = schema.GetEntityType("microsoft.graph.unifiedRoleAssignmentScheduleInstance");
            _unifiedRoleEligibilityScheduleType = schema.GetEntityType("microsoft.graph.unifiedRoleEligibilitySchedule");
            _unifiedRoleAssignmentScheduleType = schema.GetEntityType("microsoft.graph.unifiedRoleAssignmentSchedule");
            _unifiedRoleEligibilityScheduleRequestType = schema.GetEntityType("microsoft.graph.unifiedRoleEligibilityScheduleRequest");
            _unifiedRoleAssignmentScheduleRequestType = schema.GetEntityType("microsoft.graph.unifiedRoleAssignmentScheduleRequest");
            _unifiedRoleAssignmentType = schema.GetEntityType("microsoft.graph.unifiedRoleAssignment");
            _directoryObjectType = schema.GetEntityType("microsoft.graph.directoryObject");
            // Looked up with GetEdmType rather than GetEntityType and kept as IEdmType, since it
            // is only compared against segment EDM types.
            _roleManagementType = schema.GetEdmType("microsoft.graph.roleManagement");
        }


        /// <summary>
        /// Handles searches under roleManagement in up to three steps: link expansion, paging reset
        /// for role definitions, and virtual collection navigation.
        /// </summary>
        public override async Task PreSearchAsync(SearchRequest request)
        {
            // Requests outside roleManagement are left untouched, including their attribute
            // selection.
            if (IsRoleManagementPath(request) == false)
            {
                return;
            }

            // Runs before either branch, so both plain searches and virtual navigation searches on
            // schedule instances or assignments get the expanded links.
            PreExpandLinksAsync(request);

            if (request.EntityType == _unifiedRoleDefinitionType)
            {
                // Skip is cleared along with Top, so the listing starts at the first definition;
                // PostSearchAsync then fills assignment lists for every definition on the page it
                // reads.
                request.QueryOptions.Top = request.QueryOptions.Skip = 0; // remove default page size
            }
            else if (request is SearchNavigationRequest actualNavigationRequest && request.IsMultiTarget)
            {
                // Only multi-target navigation is resolved here. A null result means the property
                // is not one of the virtual collections, and the request continues unchanged.
                var result = await SearchNavigationPropertyResultAsync(actualNavigationRequest);

                if (result is not null)
                {
                    // The result and the handler id are set together, marking the request as
                    // answered by this policy.
                    request.SetResult(result);
                    request.SetHandlerId(Id);
                }
            }
        }

        /// <summary>
        /// Mirrors PreSearchAsync for single-object reads. There is no paging reset, and only
        /// single-target navigation is resolved.
        /// </summary>
        public override async Task PreGetAsync(GetObjectRequest request)
        {
            if (IsRoleManagementPath(request) == false)
            {
                return;
            }

            PreExpandLinksAsync(request);

            // Single-target navigation covers the parentSchedule and parentRequest virtual
            // properties resolved in GetNavigationPropertyResultAsync.
            if (request is GetNavigationRequest actualNavigationRequest && !request.IsMultiTarget)
            {
                var result = await GetNavigationPropertyResultAsync(actualNavigationRequest);

                if (result is not null)
                {
                    request.SetResult(result);
                    request.SetHandlerId(Id);
                }
            }
        }

        /// <summary>
        /// Adds three link expansions for schedule instances and only the principal link for role
        /// assignments. Any other type gets no change.
        /// </summary>
        private void PreExpandLinksAsync(ReadRequest request)
        {
            if (request.EntityType == _unifiedRoleEligibilityScheduleInstanceType ||
                request.EntityType == _unifiedRoleAssignmentScheduleInstanceType)
            {
                ExpandForLink(request, RoleManagementPropNames.RoleDefinitionLink, RoleManagementPropNames.RoleDefinition, RoleManagementPropNames.RoleDefinitionId);
                ExpandForLink(request, RoleManagementPropNames.PrincipalLink, RoleManagementPropNames.Principal, RoleManagementPropNames.PrincipalId);
                ExpandForLink(request, RoleManagementPropNames.DirectoryScopeLink, RoleManagementPropNames.DirectoryScope, RoleManagementPropNames.DirectoryScopeId);
            }

            if (request.EntityType == _unifiedRoleAssignmentType)
            {
                ExpandForLink(request, RoleManagementPropNames.PrincipalLink, RoleManagementPropNames.Principal, RoleManagementPropNames.PrincipalId);
            }
        }

        /// <summary>
        /// Has three cases. When everything, the link or the object name is selected, the
        /// navigation is expanded and the link is swapped for the wildcard plus the id property.
        /// When nothing is selected, only the expansion is added. When other specific attributes
        /// are selected without the link, the request is left unchanged.
        /// </summary>
        private static void ExpandForLink(ReadRequest request, string attrLink, string attrExpand, string attrId)
        {
            if (request.Attributes.IsAllSelected || request.Attributes.IsSelected(attrLink) || request.Attributes.IsSelected(PropName.ObjectName))
            {
                request.Attributes.AddExpanded(attrExpand);
                request.Attributes.RemoveSelected(attrLink); // remove to avoid link blowup
                // The wildcard is added after the link is removed, so the selection keeps asking
                // for the entity's properties and not just the id added next.
                request.Attributes.AddSelected("*");
                request.Attributes.AddSelected(attrId); // required for virtual attribute calculation
            }
            else if (request.Attributes.IsNothingSelected)
            {
                // The selection stays empty here; only the navigation is expanded.
                request.Attributes.AddExpanded(attrExpand);
            }
        }

        /// <summary>
        /// Matches on three values: the type that declares the property, the property name and the
        /// target entity type. For example, parentSchedule declared on an eligibility schedule
        /// instance and targeting an eligibility schedule reads the instance's schedule id, then
        /// fetches that id from the tenant's eligibility-schedule set.
        /// </summary>
        private async Task<GraphObject?> GetNavigationPropertyResultAsync(GetNavigationRequest request)
        {
            // virtual navigation properties
            if (request.Property.DeclaringEntityType() == _unifiedRoleEligibilityScheduleInstanceType)
            {
                // One hop: the instance's schedule id names the parent schedule.
                if (request.PropertyName == RoleManagementPropNames.ParentSchedule &&
                    request.EntityType == _unifiedRoleEligibilityScheduleType)
                {
                    return await GetReferencedEntityAsync(request.Path.GetEntityPath(),
                        RoleManagementPropNames.RoleEligibilityScheduleId,
                        GetEntitySetPath(request, GraphNames.MsGraphRoleEligibilitySchedules),
                        request.QueryOptions);
                }

                // Two hops: instance to its schedule id, schedule to its CreatedUsing request id,
                // then that request.
                if (request.PropertyName == RoleManagementPropNames.ParentRequest &&
                    request.EntityType == _unifiedRoleEligibilityScheduleRequestType)
                {
                    return await GetGrandReferencedEntityAsync(request.Path.GetEntityPath(),
                        RoleManagementPropNames.RoleEligibilityScheduleId,
                        GetEntitySetPath(request, GraphNames.MsGraphRoleEligibilitySchedules),
                        RoleManagementPropNames.CreatedUsing,
                        GetEntitySetPath(request, GraphNames.MsGraphRoleEligibilityScheduleRequests),
                        request.QueryOptions);
                }
            }

            // Same two cases as above for assignment schedule instances, using the assignment
            // schedule and request sets.
            if (request.Property.DeclaringEntityType() == _unifiedRoleAssignmentScheduleInstanceType)
            {
                if (request.PropertyName == RoleManagementPropNames.ParentSchedule &&
                    request.EntityType == _unifiedRoleAssignmentScheduleType)
                {
                    return await GetReferencedEntityAsync(request.Path.GetEntityPath(),
                        RoleManagementPropNames.RoleAssignmentScheduleId,
                        GetEntitySetPath(request, GraphNames.MsGraphRoleAssignmentSchedules),
                        request.QueryOptions);
                }

                if (request.PropertyName == RoleManagementPropNames.ParentRequest &&
                    request.EntityType == _unifiedRoleAssignmentScheduleRequestType)
                {
                    return await GetGrandReferencedEntityAsync(request.Path.GetEntityPath(),
                        RoleManagementPropNames.RoleAssignmentScheduleId,
                        GetEntitySetPath(request, GraphNames.MsGraphRoleAssignmentSchedules),
                        RoleManagementPropNames.CreatedUsing,
                        GetEntitySetPath(request, GraphNames.MsGraphRoleAssignmentScheduleRequests),
                        request.QueryOptions);
                }
            }

            // A schedule's own parentRequest is one hop through its CreatedUsing value.
            if (request.Property.DeclaringEntityType() == _unifiedRoleEligibilityScheduleType &&
                    request.PropertyName == RoleManagementPropNames.ParentRequest &&
                    request.EntityType == _unifiedRoleEligibilityScheduleRequestType)
            {
                return await GetReferencedEntityAsync(request.Path.GetEntityPath(),
                    RoleManagementPropNames.CreatedUsing,
                    GetEntitySetPath(request, GraphNames.MsGraphRoleEligibilityScheduleRequests),
                    request.QueryOptions);
            }

            if (request.Property.DeclaringEntityType() == _unifiedRoleAssignmentScheduleType &&
                    request.PropertyName == RoleManagementPropNames.ParentRequest &&
                    request.EntityType == _unifiedRoleAssignmentScheduleRequestType)
            {
                return await GetReferencedEntityAsync(request.Path.GetEntityPath(),
                    RoleManagementPropNames.CreatedUsing,
                    GetEntitySetPath(request, GraphNames.MsGraphRoleAssignmentScheduleRequests),
                    request.QueryOptions);
            }

            // Not a virtual property; the caller sets no result.
            return null;
        }

        /// <summary>
        /// Serves four virtual collections declared on role definitions. Eligible and active
        /// assignments come from the schedule-instance sets, legacy assignments from the
        /// role-assignment set typed as directory objects, and assignments from the role-assignment
        /// set filtered by definition id only.
        /// </summary>
        private async Task<IGraphEnumerator?> SearchNavigationPropertyResultAsync(SearchNavigationRequest request)
        {
            // virtual navigation properties
            if (request.Property.DeclaringEntityType() == _unifiedRoleDefinitionType)
            {
                if (request.PropertyName == RoleManagementPropNames.EligibleAssignments &&
                    request.EntityType == _unifiedRoleEligibilityScheduleInstanceType)
                {
                    return await SearchFilteredAssignmentsAsync(
                        request.Path.GetEntityPath(),
                        GetEntitySetPath(request, GraphNames.MsGraphRoleEligibilityScheduleInstances),
                        request.QueryOptions);
                }

                if (request.PropertyName == RoleManagementPropNames.ActiveAssignments &&
                    request.EntityType == _unifiedRoleAssignmentScheduleInstanceType)
                {
                    return await SearchFilteredAssignmentsAsync(
                        request.Path.GetEntityPath(),
                        GetEntitySetPath(request, GraphNames.MsGraphRoleAssignmentScheduleInstances),
                        request.QueryOptions);
                }

                // The target type here is directoryObject, but the data still comes from the
                // role-assignment set.
                if (request.PropertyName == RoleManagementPropNames.LegacyAssignments &&
                    request.EntityType == _directoryObjectType)
                {
                    return await SearchLegacyAssignmentsAsync(
                        request.Path.GetEntityPath(),
                        request.QueryOptions);
                }

                if (request.PropertyName == RoleManagementPropNames.Assignments &&
                    request.EntityType == _unifiedRoleAssignmentType)
                {
                    return await SearchFilteredAssignmentsAsync(
                        request.Path.GetEntityPath(),
                        GetEntitySetPath(request, GraphNames.MsGraphRoleAssignments),
                        request.QueryOptions,
                        searchByTemplate: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Scopes a search of a tenant entity set to one role. It combines the role filter with any
        /// filter the caller sent and, for template lookups, makes sure the role definition is
        /// expanded.
        /// </summary>
        private async Task<IGraphEnumerator?> SearchFilteredAssignmentsAsync(IRequestPath path, string entitySet, IQueryOptions options, bool searchByTemplate = true)
        {
            logger.Info($"Searching {entitySet} role assignments for {path.ToString(true)}");

            var roleId = UriHelper.EscapeValue(_pathTranslator.GetOriginalRoleId(path.LastKey)); // built-in role can be referenced by template; actual roleDefinitionId can also pass @see RoleManagementPathTranslatorHandler
            // For role key K, the template form is "<RoleDefinitionId> eq 'K' or
            // <RoleDefinition>/<TemplateId> eq 'K'", which matches assignments referencing either
            // the definition id or its template; without a template search only the first term is
            // used.
            var roleFilter = searchByTemplate
                ? $"{RoleManagementPropNames.RoleDefinitionId} eq '{roleId}' or {RoleManagementPropNames.RoleDefinition}/{RoleManagementPropNames.TemplateId} eq '{roleId}'"
                : $"{RoleManagementPropNames.RoleDefinitionId} eq '{roleId}'";

            // The built options go into a new list, so the replacements below change that list
            // rather than the request's QueryOptions.
            var opts = options.Build().ToList();
            // The caller's filter is parenthesised before the AND. For example, "a or b" becomes
            // "(a or b) and (role filter)", so the caller's "or" cannot widen the result beyond
            // the role.
            opts.ReplaceOption<FilterOption>(f => f is not null
                ? new FilterOption($"({f.Value}) and ({roleFilter})") // must have role condition
                : new FilterOption(roleFilter));

            if (searchByTemplate == true)
            {
                // An existing expand keeps its value and gets the role definition appended. For
                // example, "principal" becomes "principal,<RoleDefinition>", which the templateId
                // term of the filter depends on.
                opts.ReplaceOption<ExpandOption>(f => f is not null
                    ? new ExpandOption($"{f.Value},{RoleManagementPropNames.RoleDefinition}") // +role for eligibilitySchedules lookup by template
                    : new ExpandOption(RoleManagementPropNames.RoleDefinition));
            }

            // Attributes are null, so only the rewritten options shape the request; entitySet is
            // already tenant-scoped by GetEntitySetPath.
            var response = await _requestService.SearchAsync(entitySet, attributes: null, options: opts);
            return response.Items;
        }

        /// <summary>
        /// Like SearchFilteredAssignmentsAsync with searchByTemplate off, but the set is always the
        /// role-assignment set and no expand is added.
        /// </summary>
        private async Task<IGraphEnumerator?> SearchLegacyAssignmentsAsync(IRequestPath path, IQueryOptions options)
        {
            logger.Info($"Searching legacy role assignments for {path}");

            var roleId = UriHelper.EscapeValue(_pathTranslator.GetOriginalRoleId(path.LastKey)); // built-in role can be referenced by template; actual roleDefinitionId can also pass @see RoleManagementPathTranslatorHandler
            var roleFilter = $"{RoleManagementPropNames.RoleDefinitionId} eq '{roleId}'";

            var opts = options.Build().ToList();
            opts.ReplaceOption<FilterOption>(f => f is not null
                ? new FilterOption($"({f.Value}) and ({roleFilter})")
                : new FilterOption(roleFilter));

            // The set path is built from the request's tenant path, the same way GetEntitySetPath
            // does.
            var response = await _requestService.SearchAsync(GraphPath.Build(path.GetTenantPath(), GraphNames.MsGraphRoleAssignments), attributes: null, options: opts);
            return response.Items;
        }

        /// <summary>
        /// Performs three reads. It reads refProp from the entity at path (schedule id S), reads
        /// refProp2 from S in refSetPath (request id R), then reads R from refSetPath2 with the
        /// caller's options. The first two reads fetch only the one property they need.
        /// </summary>
        private async Task<GraphObject> GetGrandReferencedEntityAsync(IRequestPath path, string refProp, string refSetPath, string refProp2, string refSetPath2, IQueryOptions options)
        {
            var eligibility = await _requestService.GetAsync(path.ToString(true), new[] { refProp });
            var link = eligibility?.Get<string>(refProp);
            if (!string.IsNullOrEmpty(link))
            {
                // The same variable is reused for the second hop's id, so an empty value at either
                // hop falls through to the exception.
                link = (await _requestService.GetAsync(GraphPath.Build(refSetPath, link), new[] { refProp2 }))?.Get<string>(refProp2);
                if (!string.IsNullOrEmpty(link))
                {
                    var result = await _requestService.GetAsync(GraphPath.Build(refSetPath2, link), options: options.Build());

                    return result!;
                }
            }

            // Reached when either hop yields a missing or empty id, so the virtual property reads
            // as not found instead of null.
            throw new NotFoundException();
        }

        /// <summary>
        /// Performs two reads: refProp from the entity at path gives an id, which is then fetched
        /// from refSetPath with the caller's options.
        /// </summary>
        private async Task<GraphObject> GetReferencedEntityAsync(IRequestPath path, string refProp, string refSetPath, IQueryOptions options)
        {
            var request = await _requestService.GetAsync(path.ToString(true), new[] { refProp });
            var link = request?.Get<string>(refProp);
            if (!string.IsNullOrEmpty(link))
            {
                var result = await _requestService.GetAsync(GraphPath.Build(refSetPath, link), options: options.Build());

                return result!;
            }

            throw new NotFoundException();
        }

        /// <summary>
        /// Checks only the entity type, not the roleManagement path. Every role-definition search
        /// page has its assignment lists filled here.
        /// </summary>
        public override async Task PostSearchAsync(SearchRequest request)
        {
            if (request.EntityType == _unifiedRoleDefinitionType)
            {
                // The tenant id is assumed set for role definition searches; it is used to build
                // tenant-scoped batch urls.
                // The page is read and set back, as RoleDefinitionIdPolicy does, so the items the
                // caller reads carry the lists.
                var reader = request.GetResponse().GetOnePageReader();
                // The whole page is materialised so the definitions can be changed in place before
                // being returned.
                var items = await reader.ToListAsync();
                await PopulateAssignmentListsInBulkAsync(items, tenantId: request.Path.GetTenantId()!, request);
                // The rebuilt enumerator carries the reader's next and delta links, so paging
                // continues from the original response.
                request.SetResult(new CollectionSearchResultsEnumerator(items, reader.GetNextLink(), reader.GetDeltaLink()));
            }
        }

        /// <summary>
        /// Fills each list only when it is a default attribute or selected. The active list is
        /// filled before the eligible list, and each pass runs over all definitions before the next
        /// starts.
        /// </summary>
        private async Task PopulateAssignmentListsInBulkAsync(IEnumerable<GraphObject> roleDefinitions, string tenantId, ReadRequest request)
        {
            if (request.Attributes.IsDefaultOrSelectedAnyOf(
                RoleManagementPropNames.ActiveAssignmentsList))
            {
                await PopulateAssignmentListsInBulkAsync(roleDefinitions, tenantId,
                    vaProperty: RoleManagementPropNames.ActiveAssignmentsList,
                    entitySet: GraphNames.MsGraphRoleAssignmentScheduleInstances,
                    scheduleRefProp: RoleManagementPropNames.RoleAssignmentScheduleId,
                    requestsEntitySet: GetEntitySetPath(request, GraphNames.MsGraphRoleAssignmentScheduleRequests));
            }

            if (request.Attributes.IsDefaultOrSelectedAnyOf(
                RoleManagementPropNames.EligibleAssignmentsList))
            {
                await PopulateAssignmentListsInBulkAsync(roleDefinitions, tenantId,
                    vaProperty: RoleManagementPropNames.EligibleAssignmentsList,
                    entitySet: GraphNames.MsGraphRoleEligibilityScheduleInstances,
                    scheduleRefProp: RoleManagementPropNames.RoleEligibilityScheduleId,
                    requestsEntitySet: GetEntitySetPath(request, GraphNames.MsGraphRoleEligibilityScheduleRequests));
            }
        }

        /// <summary>
        /// Reads the assignments of up to 20 definitions per batch. For 45 definitions that means
        /// batches of 20, 20 and 5, each with one filtered URL per definition. Request data is
        /// attached to the assignments, and the transformed list is written onto each role under
        /// vaProperty.
        /// </summary>
        private async Task PopulateAssignmentListsInBulkAsync(IEnumerable<GraphObject> roleDefinitions, string tenantId, string vaProperty, string entitySet, string scheduleRefProp, string requestsEntitySet)
        {
            foreach (var batch in roleDefinitions.Batch(20)) // max batch size is 20 for graph API
            {
                // A failure anywhere in a batch is logged and the loop moves on, so later batches
                // still fill; roles in the failed batch may lack the list.
                try
                {
                    var rolesBatch = batch.ToArray();

                    // URLs are built in role order, so reader index i lines up with rolesBatch[i]
                    // in the loop below.
                    var odataUrls = rolesBatch.Select(x =>
                    {
                        var roleId = UriHelper.EscapeValue(_pathTranslator.GetOriginalRoleId(x.GetId())); // active assignment list must be shared by related role template and definition
                        var roleFilter = $"{RoleManagementPropNames.RoleDefinitionId} eq '{roleId}' or {RoleManagementPropNames.RoleDefinition}/{RoleManagementPropNames.TemplateId} eq '{roleId}'";
                        // The filter is appended unencoded after the tenant-scoped set path; only
                        // the role id value is escaped.
                        return GraphPath.Build(GraphPath.MsGraphTenants, tenantId, entitySet) + "?$filter=" + roleFilter;
                    });

                    // Principal and directory scope are expanded because TransformAssignment
                    // builds soft links from both expanded objects.
                    var batchReader = _readerFactory.CreateBatchReader(odataUrls.ToArray(), null, pageSize: 100, expand: new[] { RoleManagementPropNames.Principal, RoleManagementPropNames.DirectoryScope });
                    await batchReader.InitAsync();

                    // nest all assignments into role objects
                    var processor = new PagedItemsProcessing<GraphObject, GraphObject>(pageSize: 20, // when updating assignments execute requests in chunks of 20
                        process: async (chunk) =>
                        {
                            await AppendAssignmentRequestData(chunk, scheduleRefProp, requestsEntitySet);
                        },
                        output: (role, assignments) =>
                        {
                            // Replaces any existing value of vaProperty with an array of
                            // roleAssignmentDetails.
                            role.Set(vaProperty, assignments.Select(TransformAssignment).ToArray());
                            return Task.CompletedTask;
                        });

                    for (int i = 0; i < rolesBatch.Length; i++)
                    {
                        var role = rolesBatch[i];
                        var roleLink = role.ToSoftLink();

                        try
                        {
                            // Reads every page returned for the i-th URL of the batch.
                            var assignments = await batchReader.ReadAllAsync(i);
                            assignments.ForEach(x => x.Set(RoleManagementPropNames.RoleDefinitionLink, roleLink)); // required for transformation/cache key
                            await processor.AddAsync(role, assignments);
                        }
                        catch (Exception ex)
                        {
                            // One role's failure is logged and does not stop the others in the
                            // same batch.
                            logger.Error($"Failed to get role assignments {vaProperty} in bulk for {role}", ex);
                        }
                    }

                    // Flushes whatever the processor still holds once all roles of the batch have
                    // been added.
                    await processor.FlushAllAsync();
                }
                catch (Exception ex)
                {
                    logger.Error($"Failed to get role assignments {vaProperty} in bulk", ex);
                }
            }
        }

        /// <summary>
        /// Only direct reads of a role definition under roleManagement get their assignment lists.
        /// </summary>
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (IsRoleManagementPath(request) == false)
            {
                return;
            }

            if (request.EntityType == _unifiedRoleDefinitionType)
            {
                await PopulateRoleVirtualAttributesAsync(request);
            }
        }

        /// <summary>
        /// Both list tasks start before either is awaited, so the active and eligible lists are
        /// fetched concurrently. The results are then written onto the response item by attribute
        /// name.
        /// </summary>
        private async Task PopulateRoleVirtualAttributesAsync(GetObjectRequest request)
        {
            // Keyed by the virtual attribute name that each task's result is written to.
            var tasks = new Dictionary<string, Task<object?>>(); // per attribute

            // active assignment lists
            if (request.Attributes.IsDefaultOrSelectedAnyOf(
                RoleManagementPropNames.ActiveAssignmentsList))
            {
                tasks[RoleManagementPropNames.ActiveAssignmentsList] = GetRoleAssignmentsAsync(request,
                    navProp: RoleManagementPropNames.ActiveAssignments,
                    scheduleRefProp: RoleManagementPropNames.RoleAssignmentScheduleId,
                    requestsEntitySet: GetEntitySetPath(request, GraphNames.MsGraphRoleAssignmentScheduleRequests));
            }

            // eligible assignment lists
            if (request.Attributes.IsDefaultOrSelectedAnyOf(
                RoleManagementPropNames.EligibleAssignmentsList))
            {
                tasks[RoleManagementPropNames.EligibleAssignmentsList] = GetRoleAssignmentsAsync(request,
                    navProp: RoleManagementPropNames.EligibleAssignments,
                    scheduleRefProp: RoleManagementPropNames.RoleEligibilityScheduleId,
                    requestsEntitySet: GetEntitySetPath(request, GraphNames.MsGraphRoleEligibilityScheduleRequests));
            }

            // await all
            var defaultAttrs = request.EntityType.StructuralProperties().Select(p => p.Name).ToArray();
            // Values are written only when the get produced an item.
            if (request.GetResponse().Item != null)
            {
                foreach (var task in tasks)
                {
                    var value = await task.Value;
                    // A default, unselected attribute with a null or empty result is set to null.
                    // For example, an unselected eligible list with zero assignments becomes null
                    // rather than an empty array.
                    if (IsDefaultValueAndNoSelect(request.Attributes, task.Key, defaultAttrs, value)) // default attribute and not selected
                    {
                        request.GetResponse().Item.Set(task.Key, null, false);
                    }
                    else if (value is not null)
                    {
                        // A null value on a selected attribute leaves the item unchanged.
                        request.GetResponse().Item.Set(task.Key, value, false);
                    }
                }
            }
        }

        /// <summary>
        /// Searches the role definition's navigation property (the entity path plus navProp) with
        /// principal and directory scope expanded. It then attaches schedule requests in chunks of
        /// 20 and returns the transformed details.
        /// </summary>
        private async Task<object?> GetRoleAssignmentsAsync(GetObjectRequest request, string navProp, string scheduleRefProp, string requestsEntitySet)
        {
            try
            {
                // A single expand option carries both navigation names.
                var expandOptions = new[] { new ExpandOption(RoleManagementPropNames.Principal, RoleManagementPropNames.DirectoryScope) };
                var path = GraphPath.Build(request.Path.GetEntityPath().ToString(true), navProp);

                // SearchAllAsync returns all pages, so a role with many assignments yields one
                // complete list.
                var assignments = await _requestService.SearchAllAsync(path, attributes: null, options: expandOptions);

                // add role definition link for cache key generation
                var roleLink = request.GetResponse().Item.ToSoftLink();
                assignments.ForEach(x => x.Set(RoleManagementPropNames.RoleDefinitionLink, roleLink));

                // process ticket info in bulk
                foreach (var batch in assignments.Batch(20)) // partition assignments to chunks of 20 for ticketInfo fetching
                {
                    await AppendAssignmentRequestData(batch, scheduleRefProp, requestsEntitySet);
                }

                // Each assignment becomes a roleAssignmentDetails; the array is the value stored
                // under the attribute.
                return assignments.Select(TransformAssignment).ToArray();
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to get role assignments {navProp} for {request.Path}", ex);
            }

            // Any failure above is logged and yields an empty array. An unselected default
            // attribute then turns into null in PopulateRoleVirtualAttributesAsync.
            return Array.Empty<object>(); // safe default
        }

        /// <summary>
        /// Groups the assignments by schedule id, fetches the schedule requests whose
        /// targetScheduleId matches any of those ids, and stores each request on every assignment
        /// whose schedule id equals the request's id.
        /// </summary>
        private async Task AppendAssignmentRequestData(IEnumerable<GraphObject> assignments, string scheduleRefProp, string requestsEntitySet)
        {
            // Assignments without a schedule id are left out; ToLookup keeps all assignments
            // sharing an id under one key.
            var ids = assignments.Where(x => x.IsNotNullValue(scheduleRefProp)).ToLookup(x => x.Get<string>(scheduleRefProp)!); // multiple assignments belong to a single request
            if (!ids.Any())
            {
                // With no schedule ids no request is sent, and the assignments get no Request
                // value.
                return;
            }

            // ideally we should do single request.id call but this does not seem to be available within graphAPI by default/yet
            var filter = string.Join(" or ", ids.Select(id => $"{RoleManagementPropNames.TargetScheduleId} eq '{UriHelper.EscapeValue(id.Key)}'"));
            // For ids S1 and S2 the filter is "<TargetScheduleId> eq 'S1' or <TargetScheduleId> eq
            // 'S2'", one term per distinct id.
            var filterOpts = new[] { new FilterOption(filter) };

            try
            {
                var requests = await _requestService.SearchAllAsync(requestsEntitySet, attributes: null, options: filterOpts);
                foreach (var request in requests)
                {
                    // A request is attached only when its own id equals one of the schedule-id
                    // keys.
                    if (ids.Contains(request.GetId()))
                    {
                        foreach (var assignment in ids[request.GetId()])
                        {
                            // Every assignment under the key receives the same request object.
                            assignment.Set(RoleManagementPropNames.Request, request);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the assignments keep no Request, so TransformAssignment leaves
                // justification, ticket fields and schedule info null.
                logger.Error($"Failed to get request links for role assignments (Filter={filter})", ex);
            }
        }

        /// <summary>
        /// Flattens an assignment into roleAssignmentDetails. Expanded principal and directory
        /// scope become soft links, the role definition comes from the link set earlier, and
        /// justification and ticket info come from the attached request.
        /// </summary>
        private roleAssignmentDetails TransformAssignment(GraphObject assignment)
        {
            // Null when the principal was not expanded.
            var pr = assignment.Get<GraphObject>(RoleManagementPropNames.Principal)?.ToSoftLink();
            var rd = assignment.Get<softLink>(RoleManagementPropNames.RoleDefinitionLink);
            var ds = assignment.Get<string>(RoleManagementPropNames.DirectoryScopeId);
            // The raw directory scope id is kept separately, while the expanded scope is adjusted
            // first and can become null for the root scope.
            var ds2 = AdjustDirectoryScope(assignment.Get<GraphObject>(RoleManagementPropNames.DirectoryScope))?.ToSoftLink();
            var re = assignment.Get<GraphObject>(RoleManagementPropNames.Request);
            var ti = re?.Get<GraphObject>(RoleManagementPropNames.TicketInfo);

            var result = new roleAssignmentDetails()
            {
                id = assignment.Get<string>(PropName.Id),

                // data
                startDateTime = assignment.Get<DateTime?>(RoleManagementPropNames.StartDateTime),
                endDateTime = assignment.Get<DateTime?>(RoleManagementPropNames.EndDateTime),
                memberType = assignment.Get<string>(RoleManagementPropNames.MemberType),
                assignmentType = assignment.Get<string>(RoleManagementPropNames.AssignmentType),
                appScopeId = assignment.Get<string>(RoleManagementPropNames.AppScopeId),
                directoryScopeId = ds,
                principalId = assignment.Get<string>(RoleManagementPropNames.PrincipalId),
                roleDefinitionId = assignment.Get<string>(RoleManagementPropNames.RoleDefinitionId),
                principal = pr,
                directoryScope = ds2,
                roleDefinition = rd,

                // ticket info
                justification = re?.Get<string>(RoleManagementPropNames.Justification),
                ticketSystem = ti?.Get<string>(RoleManagementPropNames.TicketSystem),
                ticketNumber = ti?.Get<string>(RoleManagementPropNames.TicketNumber)
            };

            // Schedule info from the request is set as an extra property and is null when no
            // request was attached.
            result.Set(RoleManagementPropNames.ScheduleInfo, re?.Get<GraphObject>(RoleManagementPropNames.ScheduleInfo), false);

            return result;
        }

        /// <summary>
        /// Returns null for a missing scope, an empty id or the root "/". Otherwise it returns a
        /// clone whose id is cut to the part after the last '/'. For example, id "a/b" with path
        /// "p/a/b" gives path "p/b" and id "b".
        /// </summary>
        private static GraphObject? AdjustDirectoryScope(GraphObject? entity)
        {
            // Cloning keeps the expanded object on the assignment unchanged.
            entity = entity?.Clone();

            var id = entity?.GetId();

            if (entity is null || id == OfficeDirectoryScopeRootValue || string.IsNullOrEmpty(id))
            {
                return null; // root
            }
            else
            {
                var separator = id.LastIndexOf('/'); // last known separator

                // With no '/' in the id there is nothing to strip, and the clone is returned as
                // is.
                if (separator >= 0) // not removed already (ID already adjusted)
                {
                    var oldPath = entity.GetObjectPath();

                    // Only a path ending in the full id is rewritten, so a scope already adjusted
                    // keeps its path.
                    if (oldPath.EndsWith(id)) // not adjusted  yet
                    {
                        var newId = id[(separator + 1)..];

                        // The slice drops the id from the end of the path and the trim removes the
                        // leftover '/' before the short id is appended.
                        entity.SetObjectPath(GraphPath.Build(oldPath[..^id.Length].Trim('/'), newId)); // since everything is Directory/Objects virtual
                        entity.SetId(newId);
                    }
                }

                return entity;
            }
        }

        /// <summary>
        /// Looks for a navigation segment named roleManagement, compared case-insensitively, whose
        /// EDM type is the schema's roleManagement type; either check alone is not enough.
        /// </summary>
        public bool IsRoleManagementPath(Request request)
        {
            var rmpath = request.Path.GetSegments().Any(s => s is NavigationPropertySegment && s.Identifier.Equals(RoleManagementPropNames.RoleManagement, StringComparison.InvariantCultureIgnoreCase) && s.EdmType == _roleManagementType);
            return rmpath;
        }

        /// <summary>
        /// The directory scope id treated as tenant-wide root; AdjustDirectoryScope maps it to
        /// null.
        /// </summary>
        private const string OfficeDirectoryScopeRootValue = "/";

        /// <summary>
        /// Joins the request's tenant path with the set name, so every lookup stays in the tenant
        /// of the request.
        /// </summary>
        private static string GetEntitySetPath(Request request, string setPath) =>
            GraphPath.Build(request.Path.GetTenantPath(), setPath);

        /// <summary>
        /// A default attribute that was not explicitly selected and holds no value (null or an
        /// empty list).
        /// </summary>
        private static bool IsDefaultValueAndNoSelect(IQueryAttributes attributes, string key, IEnumerable<string> defaults, object? value) =>
            !attributes.IsSelected(key) && defaults.Contains(key) &&
            (value is null || (value is System.Collections.IEnumerable list && !list.Cast<object>().Any()));
    }
}
