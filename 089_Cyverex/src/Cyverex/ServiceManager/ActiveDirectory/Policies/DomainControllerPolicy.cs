/*
 * Intercepts graph requests for domain controller entities and managed partitions, and answers
 * them from live directory connection data instead of stored objects. Reads, searches, and
 * partition expansions of "controllers" all go through ConvertToGraphControllerAsync, which builds
 * each domainController and can add its OS version with an LDAP lookup. A controller's
 * setAsPreferredDC and setAsPreferredGC flags are checked against a live connection and then
 * written as preferredDC and preferredGC on the owning domain. After that the domain's connection
 * is reset. Create and delete are refused for controllers, and an annotation hook strips a form
 * position from setAsPreferredGC for controllers that are not global catalogs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.Policy.Contracts;

using log4net;
using Cyverex.ServiceManager.Resources;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    internal sealed class DomainControllerPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// Schema types and navigation properties are resolved once here, and requests are matched
        /// against them by reference equality. The schema must already define them when the policy
        /// is constructed.
        /// </summary>
        private readonly IEdmEntityType controllerType, partitionType;
        private readonly IEdmNavigationProperty rootControllers, liveDomainControllers, managedDomainControllers;
        private readonly IAdDomainManager domainManager;
        private readonly IRequestService requestService;
        private readonly IConnectionService connectionService;
        private readonly IPartitionLookup partitionLookup;
        public DomainControllerPolicy(ILog logger, ISchema schema, IRequestService requestService, IConnectionService connectionService,
            IPartitionLookup partitionLookup, IAdDomainManager domainManager) : base(logger,
            PolicyType.Entity, BuiltinPolicyId.DomainControllers)
        {
            controllerType = schema.GetEntityType("cyverex.graph.domainController");
            partitionType = schema.GetEntityType("cyverex.graph.managedPartition");
            // Three different "controllers" navigations are kept: under the root, under a live
            // domain, and under a managed partition. Each one routes searches to this policy in
            // PreSearchAsync.
            rootControllers = schema.GetNavigationProperty(schema.GetEntityType("microsoft.ad.msAdRoot") as IEdmStructuredType, "controllers");
            liveDomainControllers = schema.GetNavigationProperty(schema.GetEntityType("microsoft.ad.msAdDomain") as IEdmStructuredType, "controllers");
            managedDomainControllers = schema.GetNavigationProperty(partitionType as IEdmStructuredType, "controllers");
            this.domainManager = domainManager;
            this.requestService = requestService;
            this.connectionService = connectionService;
            this.partitionLookup = partitionLookup;
        }

        public override async Task PreGetAsync(GetObjectRequest request)
        {
            if (IsControllerRequest(request))
            {
                if (request is GetNavigationRequest navRequest)
                {
                    // The match is ordinal and case-sensitive. A navigation request for any other
                    // property returns below without a result, so it is left for other handling.
                    if (navRequest.PropertyName.Equals("connectedDC"))
                    {
                        // For these navigations the last key of the path is passed as the domain
                        // id, and the answer comes from that domain's operational DC or GC.
                        var result = await GetConnectedDCAsync(request.Path.LastKey);
                        request.SetResult(result);
                        request.SetHandlerId(Id);
                    }
                    else if (navRequest.PropertyName.Equals("connectedGC"))
                    {
                        var result = await GetConnectedGCAsync(request.Path.LastKey);
                        request.SetResult(result);
                        request.SetHandlerId(Id);
                    }
                    return;
                }
                // A non-navigation get is answered only when the path holds a controller key. The
                // controller is resolved within the partition named by the path.
                var controllerId = request.Path.LastKeyByType(controllerType);
                if (controllerId != null)
                {
                    var result = await GetControllerAsync(request.Path.GetPartitionId(), controllerId);
                    request.SetResult(result);
                    request.SetHandlerId(Id);
                }
            }
        }

        public override async Task PreSearchAsync(SearchRequest request)
        {
            if (IsControllerRequest(request))
            {
                // && binds tighter than ||. The branch runs either for a navigation search over
                // domain or partition controllers, or for any request whose last path segment is
                // the root controllers navigation.
                if (request is SearchNavigationRequest searchNavRequest && (searchNavRequest.Property == liveDomainControllers ||
                    searchNavRequest.Property == managedDomainControllers) || request.Path.LastSegment is NavigationPropertySegment nav && nav.NavigationProperty == rootControllers)
                {
                    // An empty partition id makes GetControllersAsync enumerate controllers across
                    // every forest.
                    var partitionId = request.Path.GetPartitionId();
                    request.SetHandlerId(Id);
                    // Null is passed when nothing is selected, which means all properties. That
                    // includes osVersion, so every controller then triggers an LDAP lookup.
                    var items = await GetControllersAsync(partitionId, request.Attributes.IsAnySelected ? request.Attributes.Selected : null);
                    var order = request.QueryOptions?.Order;
                    if (order != null && order.Value != null)
                    {
                        // Only the first word of the order text is used as the property name, for
                        // example "name desc" gives "name". The direction comes from
                        // order.Direction, not from the text.
                        var prop = order.Value.Split(" ").First();
                        items = order.Direction == OrderByDirection.Ascending ? 
                            items.OrderBy(item => item.Get(prop)) : items.OrderByDescending(item => item.Get(prop));
                    }
                    // When a filter is present, ApplyToGraph processes the items and the Skip/Top
                    // branch below is not applied here. OfType keeps only domainController
                    // results.
                    if (request.QueryOptions?.Filter != null)
                    {
                        items = request.QueryOptions.ApplyToGraph(items).OfType<domainController>();
                    }
                    else if (request.QueryOptions != null)
                    {
                        // A zero means the option is not set. For example, Skip=10 and Top=5
                        // yields items 11 to 15 of the ordered list.
                        if (request.QueryOptions.Skip != 0)
                        {
                            items = items.Skip(request.QueryOptions.Skip);
                        }
                        if (request.QueryOptions.Top != 0)
                        {
                            items = items.Take(request.QueryOptions.Top);
                        }
                    }
                    // Ordering and paging are deferred LINQ operators, so they run when the
                    // enumerator is consumed.
                    request.SetResult(new CollectionSearchResultsEnumerator(items));
                }
            }
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // Only entity updates that carry a patch are handled. Any other modify request passes
            // through untouched.
            if (request is not UpdateEntityRequest updateEntity || updateEntity.Item == null)
                return;
            if (IsControllerRequest(request))
            {
                // The controller patch is translated into a separate domain patch. Properties
                // other than the two recognised boolean flags are not copied, and a non-bool value
                // for a flag is ignored.
                var patch = updateEntity?.Item;
                var domainId = request.Path.GetPartitionId();
                var dcId = request.Path.LastKey;
                var outPatch = new GraphObject();
                foreach (var property in patch.Properties)
                {
                    if (property.Key == "setAsPreferredDC" && property.Value is bool)
                    {
                        if ((bool)property.Value)
                        {
                            // The controller is looked up to get its name. VerifyConnectionAsync
                            // throws before anything is written if that controller does not serve
                            // this partition.
                            var dc = await GetControllerAsync(domainId, dcId);
                            await VerifyConnectionAsync(domainId, dc.name);
                            outPatch.Set("preferredDC", dc.name);
                        }
                        else
                        {
                            // Setting the flag to false clears the domain's preferred DC, without
                            // any connection check.
                            outPatch.Set("preferredDC", null, true);
                        }
                    }
                    else if (property.Key == "setAsPreferredGC" && property.Value is bool)
                    {
                        if ((bool)property.Value)
                        {
                            var dc = await GetControllerAsync(domainId, dcId);
                            // A controller that is not a global catalog is rejected before any
                            // connection attempt is made.
                            if (!dc.isGC)
                            {
                                throw new NoGlobalCatalogException();
                            }
                            // The connection attempt is itself the check, because an exception
                            // from it propagates and stops the update.
                            await connectionService.ConnectGlobalCatalogAsync(domainId, dc.name);
                            outPatch.Set("preferredGC", dc.name);
                        }
                        else
                        {
                            outPatch.Set("preferredGC", null, true);
                        }
                    }
                }
                // The domain is written and its connection reset only if at least one flag was
                // recognised. If both flags arrive in one patch, they are written together. The
                // handler id is set only in this case.
                if (!outPatch.IsEmpty())
                {
                    await requestService.UpdateAsync(new[] { GraphPath.Domains, domainId }, outPatch, true, ExecutionFlow.Injection);
                    // The reset follows the write so that the next connection uses the new
                    // preferences.
                    await domainManager.ResetConnectionAsync(domainId);
                    request.SetHandlerId(Id);
                }
            }
            else if (IsDomainRequest(request))
            {
                // Here the partition itself is being patched with preferredDC or preferredGC
                // directly. The names are matched case-insensitively, but the values are read by
                // their exact names.
                var patch = updateEntity?.Item;
                // The last key is the partition id, and it is used as such for the connection
                // checks below.
                var dcId = request.Path.LastKey;
                foreach (var property in patch.GetPropertyNames())
                {
                    var propertyName = property;
                    if (propertyName.Equals("preferredDC", StringComparison.OrdinalIgnoreCase))
                    {
                        var dcName = patch.Get<string>("preferredDC");
                        // Null or empty values skip verification, so clearing a preference needs
                        // no live controller.
                        if (!string.IsNullOrEmpty(dcName))
                        {
                            await VerifyConnectionAsync(dcId, dcName);
                            patch.Set("preferredDC", dcName);
                        }
                    }
                    if (propertyName.Equals("preferredGC", StringComparison.OrdinalIgnoreCase))
                    {
                        var dcName = patch.Get<string>("preferredGC");
                        if (!string.IsNullOrEmpty(dcName))
                        {
                            await connectionService.ConnectGlobalCatalogAsync(dcId, dcName);
                            patch.Set("preferredGC", dcName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Connects to the named controller, reads partition details for the partition's
        /// distinguished name through that connection, and accepts only if the first returned item
        /// equals the partition id. A failure while connecting propagates as is. Any exception
        /// while reading details is swallowed and reported as WrongPreferredDCException, the same
        /// as a mismatch.
        /// </summary>
        private async Task VerifyConnectionAsync(string partitionId, string dcName)
        {
            var connection = await connectionService.ConnectControllerAsync(partitionId, dcName);
            var partition = await domainManager.GetByIdAsync(partitionId);
            try
            {
                if ((await connectionService.GetPartitionDetailsAsync(connection, partition.DistinguishedName)).Item1 == partition.Id)
                {
                    return;
                }
            }
            catch { }
            throw new WrongPreferredDCException(dcName, partition.UniqueDisplayName);
        }

        /// <summary>
        /// Resets the domain connection after a direct partition update that set preferredDC or
        /// preferredGC. Controller-flag updates already reset it in PreModifyAsync.
        /// </summary>
        public override async Task PostModifyAsync(ModifyRequest request)
        {
            if (!IsDomainRequest(request))
            {
                return;
            }
            if (request is not UpdateEntityRequest updateEntity || updateEntity.Item == null)
                return;
            if (updateEntity.Item.IsValueSet("preferredGC") || updateEntity.Item.IsValueSet("preferredDC"))
            {
                await domainManager.ResetConnectionAsync(request.Path.LastKey);
            }
        }

        /// <summary>
        /// Only controller entities are refused; creates for every other type pass through.
        /// </summary>
        public override Task PreCreateAsync(CreateRequest request)
        {
            if (IsControllerRequest(request))
            {
                throw new NotAllowedException(Errors.Provider_CreateNotAllowed, request.EntityType?.Name);
            }
            return Task.CompletedTask;
        }

        public override Task PreDeleteAsync(DeleteRequest request)
        {
            if (IsControllerRequest(request))
            {
                throw new NotAllowedException(Errors.Provider_DeleteNotAllowed, request.EntityType?.Name);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// For annotation requests on a controller, removes the form position from the
        /// setAsPreferredGC annotation when that controller is not a global catalog. The annotation
        /// is left unchanged when the controller key is missing, the controller is not found, or it
        /// is a global catalog.
        /// </summary>
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            if (IsControllerRequest(request) && request.IsAnnotationRequest())
            {
                if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> annotations)
                    return;
                var requestTarget = $"{controllerType.FullTypeName()}/setAsPreferredGC";
                var annotation = annotations.GetTargetAnnotation(requestTarget);
                if (annotation == null || !annotation.IsNotNullValue(ShortTerms.PropertiesFormPosition))
                    return;
                var dcId = request.Path.LastKeyByType(controllerType);
                if (dcId == null)
                    return;
                var domainId = request.Path.GetPartitionId();
                // Only id and isGC are requested, so osVersion is not in the list and no LDAP
                // computer lookup happens.
                var dc = (await GetControllersAsync(domainId, new[] { "id", "isGC" })).FirstOrDefault(item => item.id.IsIdEqual(dcId));
                if (dc == null || dc.isGC)
                    return;
                annotation.Remove(ShortTerms.PropertiesFormPosition);
            }
        }

        /// <summary>
        /// When a managed partition is fetched with "controllers" originally expanded, that
        /// property is replaced by the live controller list. The list includes osVersion, because
        /// null properties means all properties.
        /// </summary>
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (request.EntityType != partitionType)
            {
                return;
            }
            if (request is GetEntityRequest getRequest && request.Attributes.IsOriginallyExpanded("controllers"))
            {
                var entity = ((EntityRequestResponse)getRequest.GetResponse()).Item;
                var controllers = await GetControllersAsync(entity.GetId(), null);
                entity.Set("controllers", controllers);
            }
        }

        /// <summary>
        /// Unlike the GC variant, OperationalDc is passed on without a null check. A missing
        /// controller result becomes NotFoundException.
        /// </summary>
        private async Task<domainController> GetConnectedDCAsync(string domainId)
        {
            var domain = await domainManager.GetByIdAsync(domainId);
            var controller = (await connectionService.GetControllerAsync(domain, domain.OperationalDc));
            if (controller == null)
            {
                throw new NotFoundException();
            }
            return await ConvertToGraphControllerAsync(controller, domain.ForestName, domain.Id);
        }

        private async Task<domainController> GetConnectedGCAsync(string domainId)
        {
            var domain = await domainManager.GetByIdAsync(domainId);
            // A domain with no operational global catalog yields NotFoundException before any
            // controller query.
            if (domain.OperationalGc == null)
            {
                throw new NotFoundException();
            }
            var controller = await connectionService.GetControllerAsync(domain, domain.OperationalGc);
            if (controller == null)
            {
                throw new NotFoundException();
            }
            return await ConvertToGraphControllerAsync(controller, domain.ForestName, domain.Id);
        }

        /// <summary>
        /// An empty partition id walks every forest in turn. A forest whose enumeration or
        /// conversion fails is logged and skipped, so the result can be partial. Passing a null
        /// domain id lets ConvertToGraphControllerAsync derive it from the partition lookup.
        /// </summary>
        private async Task<IEnumerable<domainController>> GetControllersAsync(string? partitionId, IEnumerable<string>? properties)
        {
            if (string.IsNullOrEmpty(partitionId))
            {
                var forests = await domainManager.GetForestsAsync();
                var result = new List<domainController>();
                foreach (var forest in forests)
                {
                    try
                    {
                        var items = await domainManager.GetForestControllersAsync(forest.Name);
                        // Conversions within one forest run concurrently through Task.WhenAll,
                        // while the forests themselves are processed sequentially.
                        result.AddRange(await Task.WhenAll(items.Select(a => ConvertToGraphControllerAsync(a, forest.Name, null, properties))));
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to enum forest {forest.Name} controllers", ex);
                    }
                }
                return result;
            }
            var domain = await domainManager.GetByIdAsync(partitionId);
            return await GetControllersAsync(domain, properties);
        }

        private async Task<IEnumerable<domainController>> GetControllersAsync(AdDomain partition, IEnumerable<string> properties)
        {
            var uList = await connectionService.GetControllersAsync(partition);
            return await Task.WhenAll(uList.Select(a => ConvertToGraphControllerAsync(a, partition.ForestName, partition.Id, properties)));
        }

        /// <summary>
        /// Looks up the partition that holds the controller's computer object and uses it to fill a
        /// missing domain id or forest name. An unresolved domain id gives the path
        /// msAd/controllers/{id}. Otherwise the path is
        /// MsAdForests/{forest}/partitions/{domainId}/controllers/{id}. For example, forest "f1",
        /// domain "d1", and id "c1" give the segments MsAdForests, f1, partitions, d1, controllers,
        /// c1.
        /// </summary>
        private async Task<domainController> ConvertToGraphControllerAsync(AdController controller, string forestName, string domainId, IEnumerable<string>? properties = null)
        {
            var partition = await partitionLookup.GetByObjectDnAsync(controller.ComputerDistinguishedName, forestName);
            if (domainId == null)
            {
                domainId = partition?.ContextId;
            }
            if (forestName == null)
            {
                forestName = partition?.ForestName;
            }
            var id = controller.Id.ToString();
            var objectPath = string.IsNullOrEmpty(domainId) ? GraphPath.Build(new[] { "msAd", "controllers", id }) :
                GraphPath.Build(new[] { GraphPath.MsAdForests, forestName, "partitions", domainId, "controllers", id });
            var result = new domainController
            {
                id = id,
                name = controller.Name,
                siteName = controller.Site,
                invocationId = controller.InvocationId.ToString(),
                objectName = controller.Name,
                objectPath = objectPath,
                originalId = id,
                objectType = "cyverex.graph.domainController",
                builtIn = true,
                managedSystemId = domainId,
                connected = controller.LdapConnected || controller.GcConnected,
                setAsPreferredDC = controller.PreferredLdap,
                setAsPreferredGC = controller.PreferredGc,
                isGC = controller.IsGC,
                createdDateTime = controller.CreatedDateTime,
                lastModifiedDateTime = controller.ModifiedDateTime,
                computerDistinguishedName = controller.ComputerDistinguishedName,
                computerSid = controller.ComputerSid,
                computerId = controller.ComputerId,
                forestName = forestName,
                domainName = partition?.DnsRoot ?? partition?.Name,
                isDns = controller.IsDns,
                fsmoRole = (fsmoRole)controller.FsmoRole
            };
            // The OS version is fetched only when the partition resolved and either all properties
            // or osVersion were requested.
            if (partition != null && (properties == null || properties.Contains(nameof(result.osVersion))))
            {
                await TryGetComputerPropsAsync(partition, result);
            }
            return result;
        }

        /// <summary>
        /// Reads the computer object with a base-scope search and copies its operatingSystem
        /// attribute into osVersion. A missing distinguished name, an inaccessible partition, or a
        /// context id that does not resolve to a domain returns without a lookup. Exceptions are
        /// logged, and osVersion stays unset.
        /// </summary>
        private async Task TryGetComputerPropsAsync(Partition livePartition, domainController controller)
        {
            if (controller.computerDistinguishedName == null) return;
            try
            {
                if (livePartition == null || !livePartition.Accessible)
                    return;
                var partition = await domainManager.TryGetByIdAsync(livePartition.ContextId);
                if (partition != null)
                {
                    var request = new System.DirectoryServices.Protocols.SearchRequest(controller.computerDistinguishedName, "(objectClass=*)", System.DirectoryServices.Protocols.SearchScope.Base);
                    var response = await partition.Connection.ExecuteAsync<System.DirectoryServices.Protocols.SearchResponse>(request);
                    // With no entries, osVersion stays unset.
                    if (response.Entries.Count > 0)
                    {
                        controller.osVersion = response.Entries[0].Attributes.GetStringValue("operatingSystem");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Cannot obtain computer details for {controller.computerDistinguishedName}", ex);
            }
        }

        /// <summary>
        /// Both the domain and the controller are resolved through live services. An unknown
        /// controller raises NotFoundException carrying its id.
        /// </summary>
        private async Task<domainController> GetControllerAsync(string domainId, string controllerId)
        {
            var domain = await domainManager.GetByIdAsync(domainId);
            var controller = await connectionService.GetControllerByIdAsync(domain, controllerId);
            if (controller == null)
            {
                throw new NotFoundException(Errors.AD_ControllerNotFound, controllerId);
            }
            return await ConvertToGraphControllerAsync(controller, domain.ForestName, domain.Id);
        }

        /// <summary>
        /// Reference comparison against the schema type resolved in the constructor. The partition
        /// check below works the same way.
        /// </summary>
        private bool IsControllerRequest(Request request)
        {
            return request.EntityType == controllerType;
        }

        private bool IsDomainRequest(Request request)
        {
            return request.EntityType == partitionType;
        }
    }
}
