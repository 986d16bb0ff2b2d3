/*
 * Serves create, read, search, count, stream, update, delete, action and batch requests on msGraph
 * paths by turning them into Microsoft Graph calls for one tenant. Most operations follow the same
 * path: find the tenant Id from the request path, get that tenant's Graph client from the factory
 * with the request's timeout, translate the path, convert the payload to the native shape, call
 * Graph, and convert the JSON reply back into GraphObject results set on the request. The schema's
 * root and tenant types are handled apart: the root is built locally, tenants come from the
 * request service and are filled from the tenant service, and neither may be modified, deleted,
 * counted or streamed. Select and expand options are trimmed against a per-type cache of native
 * property names before they go out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using log4net;
using Microsoft.OData.Edm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Office365.Providers
{
    internal sealed partial class MsGraphProvider : IGraphProvider
    {
        private readonly ILog logger;
        private readonly IMsGraphSchema graphSchema;
        private readonly IGraphClientFactory graphClientFactory;
        private readonly ISchema schema;
        /// <summary>
        /// Built from the Graph model and used only to list a type's native properties; the
        /// injected schema is the one that request types and bound operations are resolved against.
        /// </summary>
        private readonly ISchema nativeSchema;
        private readonly IRequestService requestService;
        private readonly IBatchExecutor batchExecutor;
        private readonly IPathTranslator pathTranslator;
        private readonly IEntityTranslator entityTranslator;
        private readonly IRecycleBin recycleBin;
        private readonly ITenantService tenantService;
        /// <summary>
        /// Looked up once. A request's entity type is compared to these by reference, so a match
        /// needs the very instance the schema returned here.
        /// </summary>
        private readonly IEdmEntityType rootType;
        private readonly IEdmEntityType tenantType;
        // The request option that names the target tenant of an action on a path without one.
        private const string TargetTenantOption = "targetTenant";
        /// <summary>
        /// For each entity type, the case-insensitive set of property names that the native schema
        /// knows. GetNativeProps fills it lazily, and it is shared across concurrent requests.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmEntityType, HashSet<string>> nativePropNames = new ConcurrentDictionary<IEdmEntityType, HashSet<string>>();

        public MsGraphProvider(ILog logger, IMsGraphSchema graphSchema, IGraphClientFactory graphClientFactory, IBatchExecutor batchExecutor,
            ISchema schema, ISchemaFactory schemaFactory, IRequestService requestService, IPathTranslator pathTranslator, IEntityTranslator entityTranslator,
            IRecycleBin recycleBin, ITenantService tenantService)
        {
            this.logger = logger;
            this.graphSchema = graphSchema;
            this.graphClientFactory = graphClientFactory;
            this.schema = schema;
            // Created here from the Graph model rather than injected, so its types are Graph's
            // own.
            nativeSchema = schemaFactory.Create(graphSchema.GetModel());
            this.requestService = requestService;
            this.batchExecutor = batchExecutor;
            this.recycleBin = recycleBin;
            this.pathTranslator = pathTranslator;
            this.entityTranslator = entityTranslator;
            this.tenantService = tenantService;
            this.rootType = schema.GetEntityType("microsoft.graph.msGraphRoot");
            this.tenantType = schema.GetEntityType("microsoft.graph.msGraphTenant");
        }

        /// <summary>
        /// msGraph paths, except those whose entity set lies in "microsoft.exo", which the
        /// Exchange provider serves.
        /// </summary>
        public bool IsResponsible(Request request)
        {
            // Paths outside the Office area are never claimed.
            if (!request.Path.IsOfficePath())
            {
                return false;
            }

            // Recycle-bin paths are judged by the entity set inside the bin. A path with no
            // resolvable entity set type counts as this provider's, so only a type in the
            // microsoft.exo namespace turns the request away.
            var type = request.Path.IsOfficeRecycleBinPath() ? request.Path.GetOfficeBinEntitySetType() : request.Path.GetOfficeEntitySetType();
            return type == null || type.Namespace != "microsoft.exo";
        }

        public async Task CreateAsync(CreateRequest request)
        {
            // Determine the tenant
            var elementType = request.EntityType?.FullTypeName();
            // The tenant must come from the path. Unlike ExecuteAsync there is no fallback option,
            // so a path without one fails with NotFoundException before any client is fetched.
            var tenantId = request.Path.GetTenantId();

            if (tenantId == null)
            {
                logger.Warn($"Unable to determine a tenant Id.");
                throw new NotFoundException(Resources.Errors.Office_UnableDetermineTenant);
            }

            // requestTimeout in extended options
            var client = await GetTenantClientAsync(tenantId, request.GetRequestTimeout()).ConfigureAwait(false);
            var path = pathTranslator.Translate(request.Path);

            // Convert payload to native object
            var native = entityTranslator.ToNativeEntity(tenantId, request.Item, elementType);
            // Custom options travel as headers on the Graph call.
            var headers = request.Context?.CustomOptions;

            // Round-tripping through JSON gives a plain key/value view of the native object, which
            // is what the dictionary overload below sends.
            var jo = JObject.Parse(JsonConvert.SerializeObject(native));

            if (jo.ContainsKey("@odata.type"))
            {
                // The first character is dropped whatever it is, so a value of '#a.b' goes out as
                // 'a.b'.
                var type = (string) jo["@odata.type"];

                if (!string.IsNullOrEmpty(type))
                {
                    // Remove @ from odata.type
                    jo["@odata.type"] = type.Remove(0, 1);
                }
            }

            var dict = jo.ToObject<Dictionary<string, object>>();
            // With an empty property set the native object is posted as is and the request gets no
            // result; otherwise the dictionary is created and the reply is merged back.
            if (dict == null || !dict.Any())
                await client.PostAsync(path.ToString(true), native, headers, request.CancellationToken).ConfigureAwait(false);
            else
            {
                var result = await client.CreateAsync<JObject>(path.ToString(true), dict, true, headers, request.CancellationToken).ConfigureAwait(false);

                if (result != null)
                {
                    // Copy returned properties to returned object
                    var graphObject = entityTranslator.FromNativeEntity(tenantId, result, elementType);

                    if (graphObject != null)
                    {
                        // To create a payload response
                        foreach (var p in graphObject.Properties)
                        {
                            // Returned values are merged into the caller's item, so the result is
                            // the original payload plus every property the translator produced
                            // from Graph's reply.
                            request.Item.Set(p.Key, p.Value, false);
                        }

                        request.SetResult(request.Item);
                    }
                }
            }
        }

        public async Task DeleteAsync(DeleteRequest request)
        {
            // The root singleton and tenant nodes are not Graph entities, so deleting them is
            // rejected before any client is created.
            if (IsSingleton(request) || IsTenantRoot(request))
            {
                throw new BadRequestException();
            }

            // requestTimeout in extended options
            var client = await GetClientAsync(request).ConfigureAwait(false);
            var path = pathTranslator.Translate(request.Path);
            // No payload and no custom headers are sent; the translated path alone names the
            // target.
            await client.DeleteAsync(path.ToString(true), null, request.CancellationToken).ConfigureAwait(false);
        }

        public async Task ExecuteAsync(ActionRequest request)
        {
            // Tenant resolution runs in order: the tenant in the path, then for a tenant node its
            // key in the path, then the targetTenant option. The option is consulted only when the
            // request is not a tenant node.
            var tenantId = request.Path.GetTenantId();

            if (tenantId == null)
            {
                var targetTenant = request.GetOptionValue(TargetTenantOption);

                if (IsTenantRoot(request))
                {
                    tenantId = request.Path.LastKeyByType(tenantType);
                }
                else if (!string.IsNullOrEmpty(targetTenant))
                {
                    tenantId = targetTenant;
                }

                if (tenantId == null)
                {
                    throw new NotFoundException(Resources.Errors.Office_UnableDetermineTenant);
                }
            }

            // requestTimeout in extended options
            var client = await GetTenantClientAsync(tenantId, request.GetRequestTimeout()).ConfigureAwait(false);
            var operation = FindOperation(request);

            if (operation == null)
            {
                throw new ActionNotFoundException(request.Action);
            }

            // Only parameters whose type is neither an entity nor a collection of entities are
            // matched by name below.
            var requestProperties =
                operation.Parameters?.Where(p => p.Type != null && !IsNavigationEntity(p.Type)).ToList();

            // The element type of the last path segment before the action, a collection giving
            // its entity type.
            var lastGraphType = request.EntityType?.FullTypeName();
            // A null here, from a missing or unknown type, skips the call entirely.
            var lastEntityType = schema.GetEntityType(lastGraphType);
            object ret = null;

            // Bound to an entity or entity collection?
            if (lastEntityType != null)
            {
                // Shares scope with entities?
                var nativeProperties = requestProperties?.ToList() ?? new List<IEdmOperationParameter>();
                var actionPayload = new GraphObject();

                // Convenience parameter. These do not get added to the outgoing native object.
                actionPayload.Set("lastGraphType", lastGraphType);
                // The last key of the path, so it reads the owning entity's key rather than the
                // action segment.
                actionPayload.Set("lastObjectId", request.Path.LastKey);

                // Example: for an action with parameter 'Message', request keys 'message' and
                // 'extra' give the payload keys Message and extra, while an unmatched GraphObject
                // value is skipped.
                if (request.Parameters != null)
                {
                    // Create a copy of the request payload as we could be modifying it
                    foreach (var p in request.Parameters)
                    {
                        // Names are matched through Is, and a hit is stored under the schema's
                        // spelling of the parameter name.
                        var nativeProperty = nativeProperties.Find(o => o.Name.Is(p.Key));

                        // Unmatched values are kept only when they are not GraphObjects, so an
                        // unknown nested object is dropped while an unknown string or number
                        // passes through.
                        if (nativeProperty != null)
                        {
                            // Copy property over
                            actionPayload.Set(nativeProperty.Name, p.Value);
                        }
                        else if (!(p.Value is GraphObject))
                        {
                            // Simple property - keep
                            actionPayload.Set(p.Key, p.Value);
                        }
                    }
                }

                // Only operations bound to a known entity type are executed. For other targets ret
                // stays null and no result is set.
                // The action is posted to the translated path, so the convenience parameters stay
                // out of the posted parameters.
                var nativePayload = actionPayload.Properties
                    .Where(p => p.Key != "lastGraphType" && p.Key != "lastObjectId")
                    .ToDictionary(p => p.Key, p => p.Value);
                // For a collection return type the element type's name is used; with no return
                // type this is null.
                var returnType = operation.ReturnType?.Definition.AsElementType().FullTypeName();
                // The delegate converts the native reply with the tenant and that type name, and
                // whatever CallActionAsync returns becomes the result.
                ret = await client.CallActionAsync(pathTranslator.Translate(request.Path).ToString(true), nativePayload,
                    operation.ReturnType, native => entityTranslator.FromNativeEntity(tenantId, native, returnType),
                    request.Context?.CustomOptions, request.CancellationToken).ConfigureAwait(false);
            }

            // A null return leaves the request without a result.
            if (ret != null)
            {
                request.SetResult(ret);
            }
        }

        private bool IsSingleton(Request request)
        {
            // Reference comparison, so only the exact root type instance taken from the schema
            // matches.
            return ReferenceEquals(request.EntityType, rootType);
        }

        private bool IsTenantRoot(Request request)
        {
            return ReferenceEquals(request.EntityType, tenantType);
        }

        /// <summary>
        /// The client of the tenant the request's path names, with the request's timeout.
        /// </summary>
        private Task<IGraphClient> GetClientAsync(Request request)
        {
            // The tenant Id is passed as found, even when null. Each caller of this helper first
            // rules out the root and tenant nodes.
            return GetTenantClientAsync(request.Path.GetTenantId(), request.GetRequestTimeout());
        }

        /// <summary>
        /// The root, as the singleton provider builds it, without calling Graph.
        /// </summary>
        private Task GetRootAsync(GetObjectRequest request)
        {
            // Completes synchronously; the root needs no client and no tenant.
            request.SetResult(MsGraphSingletonProvider.CreateInstance());
            return Task.CompletedTask;
        }

        /// <summary>
        /// An entity, or a collection of entities.
        /// </summary>
        private static bool IsNavigationEntity(IEdmTypeReference type)
        {
            // A collection of complex or primitive values returns false, so such parameters stay
            // matchable in ExecuteAsync.
            return type.IsEntity() || (type.IsCollection() && type.AsCollection().ElementType().IsEntity());
        }

        private async Task<IGraphClient> GetTenantClientAsync(string tenantId, TimeSpan? timeout)
        {
            try
            {
                var client = await graphClientFactory.GetClientAsync(tenantId).ConfigureAwait(false);

                // Without a timeout option, the client's own OverallTimeout is left untouched.
                if (timeout.HasValue)
                {
                    client.OverallTimeout = timeout.Value;
                }

                return client;
            }
            catch (Exception e)
            {
                // Logged as a warning and rethrown with a bare throw, so the caller sees the
                // original exception and stack.
                logger.WarnFormat("GetClient failed. {0}", e);
                throw;
            }
        }

        public async Task GetAsync(GetObjectRequest request)
        {
            // Three cases: a tenant node is read from the managed-tenant store, the root is built
            // locally, and anything else is a Graph GET.
            if (IsTenantRoot(request))
            {
                // Return a managed tenant
                await GetTenantAsync(request).ConfigureAwait(false);
            }
            else
            {
                if (IsSingleton(request))
                {
                    await GetRootAsync(request).ConfigureAwait(false);
                }
                else
                {
                    var elementType = request.EntityType.FullTypeName();
                    var tenantId = request.Path.GetTenantId();

                    // requestTimeout in extended options
                    var client = await GetTenantClientAsync(tenantId, request.GetRequestTimeout())
                        .ConfigureAwait(false);
                    var path = pathTranslator.Translate(request.Path);
                    // Select and expand are narrowed to native properties before translation. A
                    // null result means the GET carries no query options.
                    var queryOptions = BuildOptions(request.QueryOptions);
                    // The sequence is reused when it is already an array, which avoids enumerating
                    // it a second time.
                    var graphQueryOptions = queryOptions as QueryOption[] ?? queryOptions?.ToArray();
                    var headers = request.Context?.CustomOptions;

                    var native = await client.GetEntityAsync<JObject>(path.ToString(true), graphQueryOptions, headers,
                        request.CancellationToken).ConfigureAwait(false);

                    // Convert native object to object used by command framework
                    if (native != null)
                    {
                        // A null body leaves the request without a result rather than failing.
                        var graphObject = entityTranslator.FromNativeEntity(tenantId, native, elementType);
                        request.SetResult(graphObject);
                    }
                }
            }
        }

        public async Task ModifyAsync(ModifyRequest request)
        {
            // Root and tenant nodes cannot be modified through Graph.
            if (IsSingleton(request) || IsTenantRoot(request))
            {
                throw new BadRequestException();
            }

            // If we are recycling it would come in as an update.
            if (!request.PartialUpdate && request is UpdateEntityRequest replaceRequest)
            {
                // Only full replacements get this annotation. It is set on the caller's item
                // before translation, so the translator sees it with the rest of the item.
                replaceRequest.Item.Set("@microsoft.graph.conflictBehavior", "replace");
            }

            // requestTimeout in extended options
            var client = await GetClientAsync(request).ConfigureAwait(false);
            var path = pathTranslator.Translate(request.Path);

            // Convert payload to native object
            var updateRequest = (UpdateEntityRequest) request;
            var native = entityTranslator.ToNativeEntity(request.Path.GetTenantId(), updateRequest.Item,
                request.EntityType.FullTypeName());
            var headers = request.Context?.CustomOptions;

            // Round-tripping through JSON turns the native object into the flat dictionary that
            // PatchAsync sends.
            JObject jObject = JObject.Parse(JsonConvert.SerializeObject(native));
            var result = await client
                .PatchAsync<JObject>(path.ToString(true), jObject.ToObject<Dictionary<string, object>>(), headers, request.CancellationToken)
                .ConfigureAwait(false);

            // If we are setting the payload with updated fields
            if (result != null && !updateRequest.NoResponse)
            {
                // Copy returned properties to returned object
                var graphObject = entityTranslator.FromNativeEntity(request.Path.GetTenantId(), result,
                    request.EntityType.FullTypeName());
                // Reached only when Graph replied and the caller wants a response. Otherwise the
                // request gets no result even though the patch went through.
                if (graphObject != null)
                {
                    // To create a payload response
                    foreach (var p in graphObject.Properties)
                    {
                        // Because the reply is merged into the caller's item, properties that
                        // Graph did not return keep the values the caller sent.
                        updateRequest.Item.Set(p.Key, p.Value, false);
                    }

                    updateRequest.SetResult(updateRequest.Item);
                }
            }
        }

        public async Task SearchAsync(SearchRequest request)
        {
            // The synthesized tenants can only be queried here.
            if (((ReadRequest) request).EntityType != null &&
                ReferenceEquals(((ReadRequest) request).EntityType, tenantType))
            {
                // Tenants are listed from the managed-tenant store, not from Graph, and need no
                // tenant Id in the path.
                await SearchTenantsAsync(request).ConfigureAwait(false);
            }
            else
            {
                var elementType = request.EntityType?.FullTypeName();
                var tenantId = request.Path.GetTenantId();

                // As in CreateAsync, a search without a tenant in its path fails before any client
                // is fetched.
                if (tenantId == null)
                {
                    logger.Warn($"Unable to determine a tenant Id.");
                    throw new NotFoundException(Resources.Errors.Office_UnableDetermineTenant);
                }

                // requestTimeout in extended options
                var client = await GetTenantClientAsync(tenantId, request.GetRequestTimeout()).ConfigureAwait(false);
                var path = pathTranslator.Translate(request.Path);
                var queryOptions = BuildOptions(request.QueryOptions);
                var graphQueryOptions = queryOptions as QueryOption[] ?? queryOptions?.ToArray();
                var headers = request.Context?.CustomOptions;
                // Only the Values of the reply are used, and each row is translated separately
                // with the same tenant and element type.
                var native = await client.GetEntitiesAsync<JObject>(path.ToString(true), graphQueryOptions, headers,
                    request.CancellationToken).ConfigureAwait(false);

                // Convert native object to object used by command framework
                request.SetResult(new CollectionSearchResultsEnumerator(native.Values
                    .Select(n => entityTranslator.FromNativeEntity(tenantId, n, elementType)).ToArray()));
            }
        }

        public async Task BatchAsync(BatchRequest request)
        {
            // Distinct keeps null as a value of its own, so a batch mixing requests with and
            // without a tenant counts as two tenants. Example: Ids [a, a, null] give [a, null] and
            // fail as multiple tenants.
            var tenantIds = request.NestedRequests.Select(r => r.Path.GetTenantId()).Distinct().ToArray();

            if (tenantIds.Count() > 1)
            {
                logger.Warn($"Multiple tenants are specified in a batch request {string.Join(",", tenantIds)}");
                throw new NotSupportedException(string.Format(Resources.Errors.Office_MultipleBatchTenants,
                    string.Join(",", tenantIds)));
            }

            // An empty batch, or one whose only tenant Id is null, cannot pick a client.
            if (!tenantIds.Any() || tenantIds.First() == null)
            {
                logger.Warn($"Unable to determine a tenant Id.");
                throw new NotFoundException(Resources.Errors.Office_UnableDetermineTenant);
            }

            // requestTimeout in extended options
            var graphClient = await GetTenantClientAsync(tenantIds.First(), request.GetRequestTimeout())
                .ConfigureAwait(false);
            // One client serves every nested request, and the executor is handed the whole batch.
            await batchExecutor.ExecuteAsync(graphClient, request).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the managed tenant record named by the path's tenant Id through the request
        /// service, passing on the request's flow. It then converts the record with the requested
        /// attributes.
        /// </summary>
        private async Task GetTenantAsync(GetObjectRequest request)
        {
            // Read the managed tenant
            var managedTenant = await requestService.GetAsync<GraphObject>(GraphPath.Build(GraphPath.Tenants, request.Path.GetTenantId()),
                flow: request.Flow).ConfigureAwait(false);

            // Convert it to a tenant instance
            request.SetResult(await ConvertTenant(managedTenant, request.QueryOptions.Attributes).ConfigureAwait(false));
        }

        /// <summary>
        /// Builds an msGraphTenant from a managed tenant record. The tenant service is queried only
        /// for the feature attributes the caller selected.
        /// </summary>
        private async Task<msGraphTenant> ConvertTenant(GraphObject managedTenant, IQueryAttributes attributes)
        {
            var tenantId = managedTenant.GetId();
            var displayName = managedTenant.GetName();
            // id and managedSystemId both carry the tenant Id, and objectName and name both carry
            // the display name. recycleBinPath points at the tenant's recycleBin under the msGraph
            // tenants path.
            var tenant = new msGraphTenant
            {
                id = tenantId,
                managedSystemId = tenantId,
                objectName = displayName,
                objectType = "microsoft.graph.msGraphTenant",
                name = displayName,
                description = managedTenant.Get<string>("description"),
                recycleBinPath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "recycleBin")
            };

            // The same instance as tenant, so every later setting lands on the returned object.
            var liveTenant = tenant;

            liveTenant.Set("disabled", managedTenant.Get("disabled"), false);
            liveTenant.Set("azureCloud", managedTenant.Get("azureCloud"), false);

            // Only query features if requested to save Graph queries
            if (attributes.IsAllOrSelectedAnyOf("isPIMEnabled"))
            {
                liveTenant.isPIMEnabled = await tenantService.IsPIMEnabledAsync(tenantId).ConfigureAwait(false);
            }

            if (attributes.IsAllOrSelectedAnyOf("aadPremiumP1", "aadPremiumP2"))
            {
                // One features call serves both licence flags. Each flag is copied only if it was
                // itself asked for, so asking for P2 alone leaves aadPremiumP1 unset.
                var features = await tenantService.GetTenantFeaturesAsync(tenantId).ConfigureAwait(false);

                if (attributes.IsAllOrSelectedAnyOf("aadPremiumP2"))
                {
                    liveTenant.aadPremiumP2 = features.aadPremiumP2;
                }

                if (attributes.IsAllOrSelectedAnyOf("aadPremiumP1"))
                {
                    // aadPremiumP1 is filled from the features' aadPremium value.
                    liveTenant.aadPremiumP1 = features.aadPremium;
                }
            }

            if (attributes.IsAllOrSelectedAnyOf("unifiedAuditLogEnabled"))
            {
                var enabled = await tenantService.IsUnifiedAuditLogIngestionEnabledAsync(tenantId)
                    .ConfigureAwait(false);

                // A null answer leaves unifiedAuditLogEnabled at its default instead of forcing a
                // value.
                if (enabled != null)
                {
                    liveTenant.unifiedAuditLogEnabled = enabled.Value;
                }
            }

            return liveTenant;
        }

        private async Task SearchTenantsAsync(SearchRequest request)
        {
            // The query options are built once and handed to the request service, so filters apply
            // to the managed-tenant search rather than to Graph.
            var queryOptions = ((ReadRequest) request).QueryOptions.Build();
            var managedTenants = await requestService.SearchAllAsync(GraphPath.Tenants, null, queryOptions).ConfigureAwait(false);
            // Conversions run concurrently. WhenAll keeps the order of the managed tenants and
            // faults if any conversion throws.
            var tenants = await Task.WhenAll(managedTenants.Select(async x =>
                await ConvertTenant(x, ((ReadRequest) request).Attributes).ConfigureAwait(false))).ConfigureAwait(false);
            
            request.SetResult(new CollectionSearchResultsEnumerator(tenants));
        }

        private IEnumerable<QueryOption> BuildOptions(IQueryOptions options)
        {
            // Null options or a null build give null, and callers then send no query options.
            var queryOptions = options?.Build();

            if (queryOptions == null)
            {
                return null;
            }

            var selection = queryOptions?.OfType<SelectOption>().FirstOrDefault();
            var expand = queryOptions?.OfType<ExpandOption>().FirstOrDefault();

            if (selection != null || expand != null)
            {
                // Native names are looked up only when a select or expand is present. With an
                // empty set, for a type unknown to the native schema, both options pass through
                // untouched.
                var nativeProps = GetNativeProps(options.EntityType);

                // Only execute if there are intrinsic properties for this type
                if (nativeProps.Any())
                {
                    // Intercept and form our own select options
                    if (selection != null)
                    {
                        // A '*' anywhere collapses the select to just '*'; otherwise unknown names
                        // are dropped. Example: select [id, foo] on a type with {id, displayName}
                        // becomes [id].
                        selection.Values = selection.Values.Any(x => x == "*")
                            ? new[] {"*"}
                            : selection.Values.Where(v => nativeProps.Contains(v)).ToArray();

                        // If none supported, remove this select all together and allow full retrieval
                        if (!selection.Values.Any())
                        {
                            queryOptions = queryOptions.Where(o => o != selection);
                        }
                    }

                    if (expand != null)
                    {
                        // Only the part before '(' is checked, so 'members($select=id)' is kept
                        // with its nested options when members is native.
                        expand.Values =
                            expand.Values.Where(v => nativeProps.Contains(v.Split('(').FirstOrDefault())).ToArray();

                        if (selection?.Values != null && selection.Values.Any())
                        {
                            // Names already in the select are dropped from the expand, compared
                            // through Is. With select [manager] and expand [manager, members], the
                            // expand becomes [members].
                            expand.Values = expand.Values
                                .Where(e => !selection.Values.Any(s => s.Is(e))).ToArray();
                        }

                        // If none supported, remove this expand all together and allow full retrieval
                        if (!expand.Values.Any())
                        {
                            queryOptions = queryOptions.Where(o => o != expand);
                        }
                    }
                }
            }

            // The translator receives the trimmed option list with the type's full name, or a null
            // type name when the options carry no type.
            var nativeOptions = entityTranslator.TranslateQuery(options.EntityType?.FullTypeName(),
                queryOptions?.ToArray());
            return nativeOptions;
        }

        private HashSet<string> GetNativeProps(IEdmEntityType entityType)
        {
            // The cached set is shared between callers, which only read it.
            if (nativePropNames.TryGetValue(entityType, out var nativeProps))
            {
                return nativeProps;
            }

            // Build collection of intrinsic props
            nativeProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Looked up by full name in the native schema. A type missing there yields an empty
            // set, which is cached too, so BuildOptions leaves that type's options unchanged.
            var nativeType = nativeSchema.GetStructuredType(entityType.FullName());

            if (nativeType != null)
            {
                // Properties of each type in the hierarchy returned for the native type are
                // unioned, so inherited properties count as native.
                nativeProps.UnionWith(nativeSchema.GetTypeHierarchy(nativeType, true)
                    .SelectMany(c => nativeSchema.GetProperties(c))
                    .Select(c => c.Name)
                    .Distinct());
            }
            
            // Cache for next time
            nativePropNames.TryAdd(entityType, nativeProps);
            // If two threads build the same type at once, TryAdd keeps the first set, and the
            // second thread still returns its own equal copy.
            return nativeProps;
        }

        public async Task CountAsync(CountRequest request)
        {
            // Root and tenant nodes have no Graph collection to count.
            if (IsSingleton(request) || IsTenantRoot(request))
            {
                throw new BadRequestException();
            }

            var graphClient = await GetClientAsync(request).ConfigureAwait(false);
            
            // Create location
            var location = pathTranslator.Translate(request.Path);
            
            // The AdvSearchOption is sent with the translated path and no headers, and the raw
            // response body is read as the count.
            var response =
                await graphClient.GetAsync(
                    location.ToString(true),
                    new AdvSearchOption[]
                    {
                        new AdvSearchOption()
                    },
                    null,
                    request.CancellationToken).ConfigureAwait(false);

            if (response.Content != null)
            {
                var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // The body must parse as an int. '42' gives 42, stored as a long, while an empty
                // body, non-numeric text or a value beyond int range leaves no result.
                if (!result.IsEmpty() && int.TryParse(result, out var count))
                {
                    request.SetResult((long) count);
                }
            }
        }

        public async Task GetStreamAsync(GetEntityStreamRequest request)
        {
            if (IsSingleton(request) || IsTenantRoot(request))
            {
                throw new BadRequestException();
            }

            var client = await GetClientAsync(request).ConfigureAwait(false);
            var path = pathTranslator.Translate(request.Path);
            // The stream is handed to the result as is and is not disposed here, so whoever
            // consumes the MediaStream owns it.
            var stream = await client.GetStreamAsync(path.ToString(true), null, request.CancellationToken).ConfigureAwait(false);

            if (stream != null)
            {
                // Size is read from the stream's Length, and the content type is always
                // application/octet-stream whatever Graph served.
                var result = new MediaStream {Content = stream, Info = new MediaInfo {Size = stream.Length, ContentType = "application/octet-stream"}};
                
                request.SetResult(result);
            }
        }

        private IEdmOperation FindOperation(ActionRequest request)
        {
            // Operations bound to the request's type, taking into account whether the path targets
            // several entities. The result is both indexed by action name and enumerable as groups
            // of operations.
            var operations = schema.GetBoundOperations(request.EntityType.FullTypeName(), request.Path.IsMultiTarget);

            // Deal with improperly prefixed types
            if (!request.Action.Contains('.'))
            {
                // An action given without a namespace is looked up by its bare name, and the first
                // operation under it is taken.
                return operations[request.Action].FirstOrDefault();
            }

            // A qualified name is compared with each operation's full name, ignoring case, and the
            // first match across groups wins. A null result means there is no such action, which
            // ExecuteAsync reports as ActionNotFoundException.
            return operations
                .Select(c => c.FirstOrDefault(__ => string.Equals(__.FullName(), request.Action, StringComparison.OrdinalIgnoreCase)))
                .Where(c => c != null).FirstOrDefault();
        }
    }
}
