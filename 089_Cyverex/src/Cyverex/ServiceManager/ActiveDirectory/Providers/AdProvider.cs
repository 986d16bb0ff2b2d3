/*
 * Routes graph requests whose path starts with "msAd" to Active Directory operations, attaching
 * each outcome to the request through SetResult instead of returning it. Each public method first
 * classifies the request: partition and domain root entities come from the request service's
 * domains collection, forests from the domain manager, recycle-bin paths from the recycle bin, and
 * all other objects go to a new AdRequestExecutor bound to the domain named by the path's
 * partition id. Create, delete and modify resolve that domain through GetLiveDomainAsync, while
 * reads may fall back to an unreachable read-only domain. BatchAsync replays nested requests one
 * by one through these same methods.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using EnsureThat;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers
{
    /// <summary>
    /// Holds only injected collaborators; any state that belongs to one request lives in the
    /// AdRequestExecutor that each method builds for that call.
    /// </summary>
    internal sealed class AdProvider : IGraphProvider
    {
        private readonly ILog logger;
        private readonly IAdProviderModel providerModel;
        private readonly IRequestService requestService;
        private readonly IAdDomainManager domainManager;
        private readonly IPropertyConverter converter;
        private readonly ILookupService lookup;
        private readonly IAdSchemaHolder schemaHolder;
        private readonly IRecycleBin recycleBin;
        private readonly IPerfCounterService perfCounterService;
        private readonly IRuntimeQuery runtimeQuery;

        public AdProvider(ILog logger,
                          IAdProviderModel providerModel,
                          IRequestService requestService,
                          IAdDomainManager domainManager,
                          IPropertyConverter converter,
                          ILookupService lookup,
                          IAdSchemaHolder schemaHolder,
                          IPerfCounterService perfCounterService,
                          IRecycleBin recycleBin,
                          IRuntimeQuery runtimeQuery)
        {
            // EnsureArg throws for a null logger, model, request service, domain manager,
            // converter, lookup or schema holder; perfCounterService, recycleBin and runtimeQuery
            // are stored without a check.
            EnsureArg.IsNotNull(logger, nameof(logger));
            EnsureArg.IsNotNull(providerModel, nameof(providerModel));
            EnsureArg.IsNotNull(requestService, nameof(requestService));
            EnsureArg.IsNotNull(domainManager, nameof(domainManager));
            EnsureArg.IsNotNull(converter, nameof(converter));
            EnsureArg.IsNotNull(lookup, nameof(lookup));
            EnsureArg.IsNotNull(schemaHolder, nameof(schemaHolder));
            this.logger = logger;
            this.runtimeQuery = runtimeQuery;
            this.providerModel = providerModel;
            this.requestService = requestService;
            this.domainManager = domainManager;
            this.converter = converter;
            this.lookup = lookup;
            this.schemaHolder = schemaHolder;
            this.recycleBin = recycleBin;
            this.perfCounterService = perfCounterService;
        }

        public async Task CreateAsync(CreateRequest request)
        {
            // Partition and domain roots cannot be created here; the request is rejected before
            // any domain lookup is made.
            if (IsPartitionRoot(request))
                throw new BadRequestException();
            
            // Throws InvalidEntityPathException when the path has no partition id, and checks for
            // cancellation before the lookup.
            AdDomain domain = await GetLiveDomainAsync(request);
            // Built without the showDeleted and showRecycled options that the read and delete
            // paths pass.
            var executor = new AdRequestExecutor(logger,
                                                 perfCounterService,
                                                 converter,
                                                 lookup,
                                                 schemaHolder.AdSchema);
            GraphObject created = await executor.CreateAsync(domain, request);
            request.SetResult(created);
        }

        public async Task DeleteAsync(DeleteRequest request)
        {
            if (IsPartitionRoot(request))
                throw new BadRequestException();
            
            AdDomain domain = await GetLiveDomainAsync(request);
            var objectId = request.Path.GetDirectoryObjectId();
            if (string.IsNullOrWhiteSpace(objectId))
                throw new InvalidEntityPathException(request.Path);

            // Guid.Parse throws FormatException for non-GUID text, whereas GetAsync uses TryParse
            // and reports such ids as InvalidEntityPathException.
            var objectGuid = Guid.Parse(objectId);
            var executor = new AdRequestExecutor(logger,
                                                 perfCounterService,
                                                 converter,
                                                 lookup,
                                                 schemaHolder.AdSchema,
                                                 showDeleted: request.Path.IsAdDeletedObjects() || request.IsShowDeletedRequested(),
                                                 showRecycled: request.IsShowRecycledRequested());
            await executor.DeleteAsync(objectGuid, domain);
        }
        
        public async Task ExecuteAsync(ActionRequest request)
        {
            // The recycle bin is the only target that supports actions; any other path throws
            // NotImplementedException.
            if (!request.Path.IsRecycleBin())
                throw new NotImplementedException();
            
            await recycleBin.RunActionAsync(request);
        }
        
        public async Task GetAsync(GetObjectRequest request)
        {
            // The order of checks matters: the entity type decides partition roots, then the path
            // decides the recycle-bin root, then the type name decides forests, and only what
            // remains is read as a directory object.
            if (IsPartitionRoot(request))
            {
                var partitionId = request.Path.GetPartitionId();
                if (string.IsNullOrEmpty(partitionId))
                    throw new InvalidEntityPathException(request.Path);

                // The partition is read from the request service's domains collection and gets its
                // AD-specific properties added by GetPartitionPropsAsync.
                GraphObject partition = await GetPartitionAsync(request, partitionId);
                request.SetResult(partition);
                return;
            }

            if (recycleBin.IsRoot(request.Path))
            {
                request.SetResult(recycleBin.GetProps(request.Path));
                return;
            }

            // Forests are matched by type name; the path's forest id filters GetForestsAsync, and
            // when nothing matches, NotFoundException carries that id in the formatted message.
            if (request.EntityType.Name == nameof(msAdForest))
            {
                var id = request.Path.GetForestId();
                IEnumerable<msAdForest> forests = await GetForestsAsync(id);
                msAdForest forest = forests.FirstOrDefault();
                if (forest is null)
                    throw new NotFoundException(string.Format(Errors.AD_ForestNotFound, id));

                request.SetResult(forest);
                return;
            }

            // May return a ReadOnlyDomain for an unreachable domain, so reads can still be
            // answered when the live domain lookup fails.
            AdDomain domain = await GetSearchDomainAsync(request);
            var objectId = request.Path.GetDirectoryObjectId();
            // TryParse turns a malformed id into InvalidEntityPathException rather than a
            // FormatException.
            if (string.IsNullOrWhiteSpace(objectId) || !Guid.TryParse(objectId, out Guid objectGuid))
                throw new InvalidEntityPathException(request.Path);
            var executor = new AdRequestExecutor(logger,
                                                 perfCounterService,
                                                 converter,
                                                 lookup,
                                                 schemaHolder.AdSchema,
                                                 showDeleted: request.Path.IsAdDeletedObjects() || request.IsShowDeletedRequested(),
                                                 showRecycled: request.IsShowRecycledRequested());
            // With no navigation property the object itself is read; with one, the single object
            // linked from it through that property is read.
            var navigation = request.Path.GetDirectoryObjectNavigationProperty();
            if (navigation is null)
            {
                GraphObject objectById = await executor.GetByGuidAsync(request, domain, objectGuid);
                if (objectById is null)
                    throw new ObjectIdNoFoundException(objectGuid);
                
                request.SetResult(objectById);
                return;
            }
            
            // A missing link target is reported with the source object's GUID, because objectGuid
            // is the only id known here.
            GraphObject objectByLink = await executor.GetSingleLinkAsync(request, domain, objectGuid, navigation);
            if (objectByLink is null)
                throw new ObjectIdNoFoundException(objectGuid);
                
            request.SetResult(objectByLink);
        }
        
        public async Task ModifyAsync(ModifyRequest request)
        {
            // Unlike create and delete, which throw, a modify aimed at a partition or domain root
            // returns quietly without changing anything.
            if (IsPartitionRoot(request))
                return;

            AdDomain domain = await GetLiveDomainAsync(request);
            var executor = new AdRequestExecutor(logger,
                                                 perfCounterService,
                                                 converter,
                                                 lookup,
                                                 schemaHolder.AdSchema);
            // Three request shapes are told apart by runtime type; any other ModifyRequest reaches
            // the NotImplementedException at the end.
            if (request is UpdateEntityRequest update)
            {
                var objectId = request.Path.GetDirectoryObjectId();
                if (string.IsNullOrWhiteSpace(objectId))
                    throw new InvalidEntityPathException(request.Path);

                var objectGuid = Guid.Parse(objectId);
                try
                {
                    await executor.ModifyAsync(objectGuid, domain, update);
                }
                catch (ReferralException e)
                {
                    // Retries once against the domain named by the first referral. With no
                    // referrals, or a name the manager does not know, the original
                    // ReferralException is rethrown, and a second referral during the retry
                    // propagates.
                    domain = await domainManager.TryGetByNameAsync(e.Referrals?.FirstOrDefault());
                    if (domain is null)
                        throw;

                    await executor.ModifyAsync(objectGuid, domain, update);
                }

                return;            
            }
            else if (request is ModifyLinkRequest modifyLink)
            {
                // LeftId is the source object's GUID; its distinguished name is resolved in this
                // domain, and a missing object or blank name becomes ObjectIdNoFoundException.
                var objectGuid = Guid.Parse(modifyLink.LeftId);
                var dn = (await lookup.LookupGuidAsync(objectGuid, domain))?.DistinguishedName;
                if (string.IsNullOrWhiteSpace(dn))
                    throw new ObjectIdNoFoundException(objectGuid);

                // RightId, the link target's GUID, is converted with ToBindPath and sent in that
                // form.
                var target = Guid.Parse(modifyLink.RightId).ToBindPath();
                // Replace is requested only when the link property is not multi-target; for
                // multi-target properties the replace flag is false.
                await executor.ModifyLinkAsync(dn, domain, modifyLink.PropertyName, target, replace: !modifyLink.IsMultiTarget);
                return;
            }
            else if (request is DeleteLinkRequest deleteLink)
            {
                // A link deletion must name its target; a blank RightId is rejected before any
                // directory lookup.
                if (string.IsNullOrWhiteSpace(deleteLink.RightId))
                    throw new BadRequestException();

                var objectGuid = Guid.Parse(deleteLink.LeftId);
                var dn = (await lookup.LookupGuidAsync(objectGuid, domain))?.DistinguishedName;
                if (string.IsNullOrWhiteSpace(dn))
                    throw new ObjectIdNoFoundException(objectGuid);

                var target = Guid.Parse(deleteLink.RightId).ToBindPath();
                await executor.DeleteLinkAsync(dn, domain, deleteLink.PropertyName, target);
                return;
            }

            throw new NotImplementedException();
        }
        
        public async Task SearchAsync(SearchRequest request)
        {
            if (IsPartitionRoot(request))
            {
                var forestId = request.Path.GetForestId();
                var filter = request.QueryOptions?.Filter?.Value;
                if (!string.IsNullOrEmpty(forestId))
                {
                    // Scopes the caller's filter to the path's forest. For example, forestId "f1"
                    // with filter "name eq 'x'" gives "forestId eq 'f1' and (name eq 'x')", and
                    // with no filter just "forestId eq 'f1'". The parentheses stop an "or" inside
                    // the caller's filter from escaping the forest condition.
                    filter = $"forestId eq '{forestId}'{(string.IsNullOrEmpty(filter) ? "" : $" and ({filter})")}";
                }
                // All partitions are fetched and decorated before the enumerator is built, so the
                // result is one in-memory collection and is not paged.
                IEnumerable<GraphObject> partitions = await GetPartitionsAsync(request, filter);
                var enumerator = new CollectionSearchResultsEnumerator(partitions);
                request.SetResult(enumerator);
                return;
            }

            if (request.EntityType.Name == nameof(msAdForest))
            {
                // Every forest is fetched, with no id filter, and handed to runtimeQuery together
                // with the request.
                runtimeQuery.Apply(await GetForestsAsync(null), request);
                return;
            }

            AdDomain domain = await GetSearchDomainAsync(request);
            var executor = new AdRequestExecutor(logger,
                                                 perfCounterService,
                                                 converter,
                                                 lookup,
                                                 schemaHolder.AdSchema,
                                                 showDeleted: request.Path.IsAdDeletedObjects() || request.IsShowDeletedRequested(),
                                                 showRecycled: request.IsShowRecycledRequested());
            var navigation = request.Path.GetDirectoryObjectNavigationProperty();
            if (navigation is null)
            {
                // Plain searches come back as the enumerator that FindOnePage returns; this call
                // is not awaited.
                IGraphEnumerator pageEnumerator = executor.FindOnePage(request, domain);
                request.SetResult(pageEnumerator);
                return;
            }
            
            var objectId = request.Path.GetDirectoryObjectId();
            if (string.IsNullOrWhiteSpace(objectId))
                throw new InvalidEntityPathException(request.Path);

            // Link searches need the source object's id; Guid.Parse throws on non-GUID text.
            var objectGuid = Guid.Parse(objectId);
            IGraphEnumerator linkEnumerator = await executor.GetLinksAsync(request, domain, objectGuid, navigation);
            request.SetResult(linkEnumerator);
        }

        /// <summary>
        /// A null id is passed straight to the domain manager. Select is lazy, so the msAdForest
        /// objects are built only when the caller enumerates the result, and id and managedSystemId
        /// both receive the forest id.
        /// </summary>
        private async Task<IEnumerable<msAdForest>> GetForestsAsync(string id = null)
        {
            IEnumerable<Forest> obtained = await domainManager.GetForestsAsync(id);
            return obtained.Select(forest =>
            {
                var output = new msAdForest
                {
                    id = forest.Id,
                    managedSystemId = forest.Id,
                    objectName = forest.Name,
                    objectType = "microsoft.ad.msAdForest",
                    displayName = string.Format(Messages.AD_ForestDisplayNameTemplate, forest.Name)
                };
                return output;
            });
        }
        
        /// <summary>
        /// Returns an empty list when nothing is requested, or when all attributes are selected
        /// with no expansions; mandatory names are not added in those cases. Otherwise, for
        /// example, Selected {name} with mandatory "forestId" gives [name, forestId].
        /// </summary>
        private IEnumerable<string> GetAttributesList(IQueryAttributes requested, params string[] mandatory)
        {
            var attributes = new List<string>();
            if (requested != null)
            {
                if (!requested.IsAllSelected)
                    attributes.AddRange(requested.Selected);
                
                attributes.AddRange(requested.Expanded);
            }

            if (attributes.Any())
            {
                // requested cannot be null here, because the list can only be non-empty when it
                // was set. Mandatory names that are already selected are skipped to avoid
                // duplicates.
                attributes.AddRange(mandatory.Where(attr => !requested.IsSelected(attr)));
            }

            return attributes;
        }

        private async Task<AdDomain> GetLiveDomainAsync(Request request)
        {
            // Cancellation is checked before the partition id is validated or the domain manager
            // is called.
            request.CancellationToken.ThrowIfCancellationRequested();
            var partitionId = request.Path.GetPartitionId();
            if (string.IsNullOrEmpty(partitionId))
                throw new InvalidEntityPathException(request.Path);
            
            return await domainManager.GetByIdAsync(partitionId);
        }

        private async Task<AdDomain> GetSearchDomainAsync(ReadRequest request)
        {
            // The id is validated before the try, so a bad path throws InvalidEntityPathException
            // directly and never reaches the unreachable-domain fallback.
            var domainId = request.Path.GetPartitionId();
            if (string.IsNullOrEmpty(domainId))
                throw new InvalidEntityPathException(request.Path);

            try
            {
                return await GetLiveDomainAsync(request);
            }
            catch (Exception e)
            {
                // Delta queries never fall back; they rethrow the live-lookup failure. Other reads
                // log the failure and use an unreachable read-only domain when the manager has
                // one, and otherwise rethrow the original exception.
                if (request.QueryOptions.IsDelta)
                    throw;

                logger.Info($"Failed to get domain by id '{domainId}': {e.Message}");
                ReadOnlyDomain unreachable = await domainManager.TryGetUnreachableAsync(domainId);
                if (unreachable is null)
                    throw;

                return unreachable;
            }
        }

        private async Task<IEnumerable<GraphObject>> GetPartitionsAsync(ReadRequest request, string filter)
        {
            // forestId is needed even when the caller did not select it, because
            // GetPartitionPropsAsync builds each partition's path from it.
            var attributes = GetAttributesList(request.Attributes, "forestId");
            // A null filter sends no query options, so every domain is returned.
            IEnumerable<GraphObject> gobtained = await requestService.SearchAllAsync(GraphPath.Domains, attributes, filter == null ? null : new QueryOption[] { new FilterOption(filter) });
            var result = new List<GraphObject>();
            foreach (GraphObject obtained in gobtained)
            {
                // Partitions are decorated one after another; each may call the domain manager
                // again for its NetBIOS name.
                GraphObject tobtained = await GetPartitionPropsAsync(request, obtained);
                result.Add(tobtained);
            }
            
            return result;
        }
        
        private async Task<GraphObject> GetPartitionAsync(ReadRequest request, string partitionId)
        {
            // Single-partition reads also add "disabled" to the mandatory attributes, on top of
            // forestId.
            var attributes = GetAttributesList(request.Attributes, "forestId", "disabled");
            GraphObject gobtained = await requestService.GetAsync(GraphPath.Build(GraphPath.Domains, partitionId), attributes);
            return await GetPartitionPropsAsync(request, gobtained);
        }

        private async Task<GraphObject> GetPartitionPropsAsync(ReadRequest request, GraphObject managedPartition)
        {
            GraphObject result = managedPartition.Clone();
            var id = result.GetId();
            // The object path is built from the forests root, the forestId, "partitions" and the
            // object's id; the recycle-bin path adds "recycleBin" below it.
            var partitionPath = GraphPath.Build(GraphPath.MsAdForests, result.Get<string>("forestId"), "partitions", id);
            result.Set("recycleBinPath", GraphPath.Build(partitionPath, "recycleBin"));
            result.SetObjectType("microsoft.ad.msAdPartition");
            result.SetObjectPath(partitionPath);
            // The NetBIOS name costs an extra domain-manager call, so it is fetched only when all
            // attributes or netbiosName are selected. If the partition is not found or has no
            // name, the property is left unset.
            if (request.Attributes.IsAllOrSelectedAnyOf("netbiosName"))
            {
                Partition properties = await domainManager.TryGetPartitionAsync(id);
                if (properties?.NetbiosName != null)
                    result.Set("netbiosName", properties?.NetbiosName);
            }
              
            return result;
        }

        public async Task BatchAsync(BatchRequest request)
        {
            // Nested requests run one at a time in order. Each handler is async, so its exceptions
            // are held in the task and recorded as that request's status at the await.
            foreach (Request nested in request.NestedRequests)
            {
                // An unsupported request type throws from the default arm before the try, so it is
                // not recorded as a nested status and stops the remaining nested requests.
                Task task = nested.Type switch
                {
                    RequestType.Get => GetAsync(nested as GetObjectRequest),
                    RequestType.Search => SearchAsync(nested as SearchRequest),
                    RequestType.Modify => ModifyAsync(nested as ModifyRequest),
                    RequestType.Create => CreateAsync(nested as CreateRequest),
                    RequestType.Delete => DeleteAsync(nested as DeleteRequest),
                    _ => throw new NotImplementedException()
                };

                try
                {
                    await task;
                    // A null status marks the nested request as successful; a failure records its
                    // exception, and the loop continues.
                    request.GetResponse().SetNestedStatus(nested.Id, null);
                }
                catch (Exception e)
                {
                    request.GetResponse().SetNestedStatus(nested.Id, e);
                }
            }
        }
        
        public Task CountAsync(CountRequest request)
        {
            throw new NotImplementedException();
        }
        
        public Task GetStreamAsync(GetEntityStreamRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Claims any request whose first path literal is "msAd", compared without regard to case.
        /// </summary>
        public bool IsResponsible(Request request) => request.Path.FirstLiteral.Equals("msAd", StringComparison.OrdinalIgnoreCase);
        
        /// <summary>
        /// Compares the request's entity type with the model's partition and domain types; a match
        /// sends the request to the partition handling in the methods above.
        /// </summary>
        private bool IsPartitionRoot(Request request) => providerModel.PartitionType == request.EntityType || providerModel.DomainType == request.EntityType;
    }
}
