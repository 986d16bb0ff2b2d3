/*
 * Resolves cached link entries whose targets are missing into graph objects, using a placeholder
 * short entity for any target that cannot be found. LookupAsync sorts the items by schema type.
 * Azure directory objects go to a batched get-by-ids action under one tenant. AD directory objects
 * are looked up per system, first in the partition and then in the forest. All other items are
 * fetched one at a time by a path built from the parent. AdaptEntitiesAsync matches the returned
 * objects back to the cached items by id, and GetDeletedAsync reuses the AD lookup with deleted
 * objects included to decide which AD links are gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Has no state beyond the injected services, so each call works only from its arguments and
    /// the remote lookups.
    /// </summary>
    public class ExternalLinks : IExternalLinks
    {
        private readonly ILog logger;

        private readonly IEntityAdapter entityAdapter;

        private readonly ISchema schema;

        private readonly IRequestService requestService;

        private readonly IQueryFactory queryFactory;

        public ExternalLinks(
            IEntityAdapter entityAdapter,
            IRequestService requestService,
            IQueryFactory queryFactory,
            ISchema schema,
            ILog logger)
        {
            this.logger = logger;
            this.entityAdapter = entityAdapter;
            this.schema = schema;
            this.queryFactory = queryFactory;
            this.requestService = requestService;
        }

        /// <summary>
        /// Runs the three lookups in turn (Azure, then AD, then the rest) and concatenates their
        /// results in that order. The Azure and AD helpers catch their own failures and give back
        /// an empty set.
        /// </summary>
        public async Task<IEnumerable<GraphObject>> LookupAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems)
        {
            try
            {
                this.logger.Info($"Looking up missing links. Property: {linkPropInfo.Property} Ids: {string.Join(" ,", linkedItems.Select(a => a.OriginalId))}");
                var result = new List<GraphObject>();

                var azureLinks = linkedItems.Where(l => this.schema.IsDerivedOrSameType(Constants.TypeNames.MsGraphDirectoryObject, l.ObjectType)).ToArray();

                if (azureLinks.Any())
                {
                    result.AddRange(await this.LookupAzureItemsAsync(parent, linkPropInfo, azureLinks));
                }

                var adLinks = linkedItems.Where(l => this.schema.IsDerivedOrSameType(Constants.TypeNames.MsAdDirectoryObject, l.ObjectType)).ToArray();

                if (adLinks.Any())
                {
                    result.AddRange(await this.LookupAdItemsAsync(parent, linkPropInfo, adLinks));
                }

                // Takes the items that were put in neither the Azure list nor the AD list, so
                // these are the types that have no get-by-ids action.
                var normalLiks = linkedItems.Where(l => !azureLinks.Contains(l) && !adLinks.Contains(l)).ToArray();

                if (normalLiks.Any())
                {
                    result.AddRange(await this.LookupGenericItemsAsync(parent, linkPropInfo, normalLiks));
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception reaching here drops every result gathered so far, not just the
                // failing group, and the caller gets an empty sequence.
                this.logger.Warn($"Unable to lookup missing objects {string.Join(" ,", linkedItems.Select(a => a.OriginalId))}", ex);
            }

            return Array.Empty<GraphObject>();
        }

        /// <summary>
        /// Only AD-derived items are checked, so a link of any other type is never reported as
        /// deleted.
        /// </summary>
        public async Task<IEnumerable<CachedLinkItem>> GetDeletedAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems)
        {
            //This method is supposed to handle filtering the missing object, based on which ones are actually missing
            var adLinks = linkedItems.Where(l => this.schema.IsDerivedOrSameType(Constants.TypeNames.MsAdDirectoryObject, l.ObjectType)).ToArray();

            if (adLinks.Any())
            {
                // Requests only the fields needed to match an object back to its link and read its
                // deleted and recycled flags.
                var props = new[] { "id", "originalId", "objectGuid", "isRecycled", "isDeleted" };
                var found = new List<GraphObject>();

                try
                {
                    // Each SystemId group is resolved separately, so every group gets its own
                    // partition lookup and, if needed, its own forest fallback.
                    foreach (var systemGroup in adLinks.GroupBy(l => l.SystemId))
                    {
                        var groupFound = await this.LookupSystemAdIdsAsync(systemGroup, true, props);
                        found.AddRange(groupFound.Select(f => this.entityAdapter.AdaptEntity(f)));
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Warn($"Failed to get AD objs by ids: {ex.Message}");
                    return Enumerable.Empty<CachedLinkItem>();
                }

                // A cached AD link counts as deleted when the lookup returned no match for it, or
                // returned it flagged deleted or recycled. If the lookup itself fails, no AD link
                // is reported as deleted.
                return adLinks.Where(item =>
                {
                    // Matches on the object's original id through IsIdEqual rather than its Id
                    // property.
                    var match = found.FirstOrDefault(f => f.GetOriginalId().IsIdEqual(item.OriginalId));
                    return match == null || match.Get<bool>(Schema.Contracts.Constants.PropName.IsDeleted, false) || match.Get<bool>(Schema.Contracts.Constants.PropName.IsRecycled, false);
                }).ToArray();
            }

            // Reached when no item is an AD directory object.
            return Enumerable.Empty<CachedLinkItem>();
        }

        /// <summary>
        /// Sends one request per item, so the number of remote calls equals the number of items.
        /// The parent entity is loaded once up front because it is needed to build every path.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> LookupGenericItemsAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems)
        {
            var parentEntity = await parent.GetAsync();
            var liveItems = new List<GraphObject>();

            //This is used to find items that do not support odata query lookups. One by one
            foreach (var linkedItem in linkedItems)
            {
                var entityPath = this.CreateGenericPath(parentEntity, linkPropInfo, linkedItem);

                // Asking for deleted objects lets a target that was removed still come back as a
                // real object rather than a placeholder.
                var obj = await this.requestService.TryGetAsync(
                    entityPath,
                    customOptions: new Dictionary<string, Microsoft.Extensions.Primitives.StringValues> { { "showDeletedObjects", bool.TrueString } });

                // A null result becomes a short entity carrying the cached id and type, the
                // parent's managed system id, and the path that was tried.
                if (obj == null)
                {
                    //Create a dummy entity
                    liveItems.Add(this.entityAdapter.CreateShortEntity(linkedItem.OriginalId, linkedItem.ObjectType, parentEntity.GetManagedSystemId(), entityPath));
                    this.logger.Info($"Saving precreated missing link object {obj}");
                }
                else
                {
                    liveItems.Add(this.entityAdapter.AdaptEntity(obj));
                }
            }

            return liveItems;
        }

        /// <summary>
        /// Swallows and logs exceptions so that an Azure failure does not stop the AD and generic
        /// lookups in LookupAsync.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> LookupAzureItemsAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems)
        {
            try
            {
                return await this.GetAzureItemsByIdAsync(parent, linkPropInfo, linkedItems);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to get Azure objs by ids: {ex.Message}");
            }

            return Array.Empty<GraphObject>();
        }

        /// <summary>
        /// Every batch is sent under the tenant of the first item that has a non-null SystemId.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> GetAzureItemsByIdAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems)
        {
            var systemId = linkedItems.Select(a => a.SystemId).FirstOrDefault(a => a != null);

            // Keeps only the part of each type name after the last dot, e.g. "a.b.user" becomes
            // "user". The distinct list is sent with every batch.
            var types = linkedItems.Select(l => l.ObjectType.Split(".").LastOrDefault()).Distinct().ToArray();

            var actionPath = GraphPath.Build(
                GraphPath.MsGraphTenants,
                systemId,
                Constants.GraphNames.MsGraphDirectoryObjects,
                Constants.Actions.AzureGetByIds.Name);

            var liveItems = new List<GraphObject>();
            var skip = 0;

            // Sends the ids in batches of 500. With 1200 items the batches hold 500, 500 and 200
            // ids, so three requests are made.
            while (skip < linkedItems.Count())
            {
                var chunk = linkedItems.Skip(skip).Take(500).ToArray();

                // Guards against an empty slice, which would otherwise send a request with no ids.
                if (!chunk.Any())
                {
                    break;
                }

                var body = new Dictionary<string, object>
                {
                    { "ids", chunk.Select(a => a.OriginalId).ToArray() },
                    { "types", types },
                };

                var found = await this.requestService.ExecuteActionAsync(
                    actionPath,
                    body) as IEnumerable<GraphObject>;

                // Each batch is matched only against its own chunk, so a batch's missing ids
                // become placeholders right away.
                liveItems.AddRange(await this.AdaptEntitiesAsync(parent, found, chunk, linkPropInfo));

                skip += 500;
            }

            return liveItems;
        }

        /// <summary>
        /// LookupAsync calls this with the defaults, so the action is sent without showDeleted and
        /// without a property list.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> LookupAdItemsAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems, bool showDeleted = false, params string[] props)
        {
            try
            {
                return await this.GetAdItemsByIdAsync(parent, linkPropInfo, linkedItems, showDeleted, props);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to get AD objs by ids: {ex.Message}");
            }

            return Array.Empty<GraphObject>();
        }

        private async Task<IEnumerable<GraphObject>> GetAdItemsByIdAsync(ILazyEntity parent, LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> linkedItems, bool showDeleted = false, params string[] props)
        {
            var liveItems = new List<GraphObject>();

            //Lookup by partition.
            //Note: Ad can have external links that no longer exist or reside in another forest.
            //As a result, fall back on finding unknown ids in the forest.
            //Resolve ids in batches by forest
            foreach (var systemGroup in linkedItems.GroupBy(l => l.SystemId))
            {
                var found = await this.LookupSystemAdIdsAsync(systemGroup, showDeleted, props);
                liveItems.AddRange(await this.AdaptEntitiesAsync(parent, found, systemGroup, linkPropInfo));
            }

            return liveItems;
        }

        /// <summary>
        /// Looks one system's ids up in its partition, then the ids still missing in its forest.
        /// </summary>
        private async Task<List<GraphObject>> LookupSystemAdIdsAsync(IGrouping<string, CachedLinkItem> systemGroup, bool showDeleted, string[] props)
        {
            // Any duplicate ids in the group stay in this array, which affects the count compared
            // below.
            var ids = systemGroup.Select(a => a.OriginalId).ToArray();

            this.logger.Info($"External links: Lookup {ids.Length} links. System: {systemGroup.Key}");
            var found = await this.LookupAdIdsAsync(systemGroup.Key, null, ids, showDeleted, props);

            //Try a forest lookup if not all ids were found.
            if (found.Count != ids.Length)
            {
                this.logger.Error($"External links: Failed to lookup. Found: {found.Count} Total: {ids.Length}");

                // Reads forestId from the domain entry for the system id. If that entry is not
                // returned, forestId stays null and the retry goes out with neither forest nor
                // partition scope.
                var forestId = (await this.requestService.TryGetAsync(
                    new[] { GraphPath.Domains, systemGroup.Key },
                    new[] { "forestId" },
                    null,
                    ExecutionFlow.Remote,
                    true))?.Get<string>("forestId");

                // Retries only the ids that have no object with a matching Id property in the
                // first result.
                var forestIds = systemGroup.Select(a => a.OriginalId).Where(a => found.FindById(a, Constants.PropName.Id) == null);
                found.AddRange(await this.LookupAdIdsAsync(null, forestId, forestIds, showDeleted, props));
            }

            return found;
        }

        /// <summary>
        /// Builds one get-by-ids action call. When both are given, a forest id takes precedence
        /// over a partition id, and only one scope is ever added to the body.
        /// </summary>
        private async Task<List<GraphObject>> LookupAdIdsAsync(string partitionId, string forestId, IEnumerable<string> ids, bool showDeleted = false, params string[] props)
        {
            var actionPath = GraphPath.Build(
                Constants.GraphNames.MsAdSingletonName,
                "cyverex.graph.getByIds");

            var body = new Dictionary<string, object> { { Constants.Actions.ActiveDirectoryGetByIds.Parameters.Ids, ids }, { Constants.Actions.ActiveDirectoryGetByIds.Parameters.ShowDeleted, showDeleted } };

            // The properties parameter is left out when props is null or empty.
            if (props?.Any() == true)
            {
                body.TryAdd(Constants.Actions.ActiveDirectoryGetByIds.Parameters.Properties, props);
            }

            if (!string.IsNullOrEmpty(forestId))
            {
                body.TryAdd(Constants.Actions.ActiveDirectoryGetByIds.Parameters.ForestId, forestId);
            }
            else if (!string.IsNullOrEmpty(partitionId))
            {
                body.TryAdd(Constants.Actions.ActiveDirectoryGetByIds.Parameters.PartitionIds, new[] { partitionId });
            }

            // A null result, or one that is not a sequence of graph objects, becomes an empty list
            // so that callers can add to it and count it.
            return (await this.requestService.ExecuteActionAsync(
                actionPath,
                body) as IEnumerable<GraphObject>)?.ToList() ?? new List<GraphObject>();
        }

        /// <summary>
        /// Turns a batch of found objects into one entry per cached link, using the found object
        /// when there is one and a placeholder otherwise.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> AdaptEntitiesAsync(ILazyEntity parent, IEnumerable<GraphObject> foundItems, IEnumerable<CachedLinkItem> linkedItems, LinkPropInfo linkPropInfo)
        {
            var precreatedObjs = Enumerable.Empty<GraphObject>();
            var pairs = new List<LinkPair>(linkedItems.Count());

            // Keys are compared case-insensitively, so an id that differs from the cached original
            // id only in letter case still matches. ToDictionary throws if two found objects have
            // the same id.
            var idDict = foundItems.ToDictionary(
                a => a.GetId(),
                a => a,
                StringComparer.OrdinalIgnoreCase);

            foreach (var link in linkedItems)
            {
                idDict.TryGetValue(link.OriginalId, out var found);

                pairs.Add(new LinkPair
                {
                    Found = found,
                    Cached = link
                });
            }

            // Each pair's Found is null when its cached original id had no key in the dictionary.
            var notFound = pairs.Where(a => a.Found == null);

            if (notFound.Any())
            {
                // The parent entity is loaded only when at least one placeholder needs a path
                // built from it.
                var parentEntity = await parent.GetAsync();

                //Create dummies for missing ids. They will not be saved in the cache
                precreatedObjs = notFound.Select(a => this.entityAdapter.CreateShortEntity(a.Cached.OriginalId, a.Cached.ObjectType, a.Cached.SystemId, this.CreateGenericPath(parentEntity, linkPropInfo, a.Cached)));

                this.logger.Info($"Saving precreated missing link objects. Parent: {parentEntity} Child count: {notFound.Count()}");
            }

            // Placeholders come first, followed by the found objects in the order of the cached
            // items.
            return precreatedObjs.Concat(pairs.Where(a => a.Found != null).Select(a => this.entityAdapter.AdaptEntity(a.Found))).ToArray();
        }

        /// <summary>
        /// Picks one of three path forms, depending on whether the parent is a directory object and
        /// whether the link property holds many values.
        /// </summary>
        private string CreateGenericPath(GraphObject parentEntity, LinkPropInfo linkPropInfo, CachedLinkItem cachedLinkItem)
        {
            var parentOriginalPath = parentEntity.GetOriginalPath();

            if (parentEntity.IsDirectoryObject())
            {
                var parent = this.queryFactory.CreatePath(parentOriginalPath);
                // Reads the forest and partition from the parent's original path. The type segment
                // is left out when the item's type is the base AD directory object type.
                return GraphPath.BuildAdEntity(parent.GetForestId(), parent.GetPartitionId(), Constants.GraphNames.MsAdDirectoryObjects, cachedLinkItem.OriginalId, cachedLinkItem.ObjectType == Constants.TypeNames.MsAdDirectoryObject ? null : cachedLinkItem.ObjectType);
            }

            // A single-valued link is addressed through the property alone, because the property
            // holds only one target.
            if (!linkPropInfo.MultiValued)
            {
                return GraphPath.Build(parentOriginalPath, linkPropInfo.Property);
            }

            // A multi-valued link adds the target's original id after the property, e.g. parent
            // path, then the property, then the id.
            return GraphPath.Build(parentOriginalPath, linkPropInfo.Property, cachedLinkItem.OriginalId);
        }

        /// <summary>
        /// Pairs a cached link with the object found for it, or with null when the lookup returned
        /// nothing for its id.
        /// </summary>
        internal class LinkPair
        {
            internal GraphObject Found;

            internal CachedLinkItem Cached;
        }
    }
}
