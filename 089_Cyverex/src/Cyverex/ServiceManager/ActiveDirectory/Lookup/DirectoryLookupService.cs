/*
 * Finds directory objects by GUID across Active Directory partitions, and lists the values of an
 * object's link property, including matching links held by objects in the forest's other
 * partitions. LookupIdsAsync chooses and orders the partitions, then runs up to three passes
 * through SearchAsync (live objects, deleted objects, then global catalog). Every pass fills one
 * dictionary keyed by object id, so each later pass and partition asks only for ids still missing.
 * ContextSearchAsync turns the remaining ids into batched objectGuid filters. LookupLinksAsync
 * reads a single-valued link directly, or searches a multi-valued one and then adds reverse-link
 * matches from other domain and configuration partitions.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Primitives;
using static MoreLinq.Extensions.BatchExtension;
using static MoreLinq.Extensions.ForEachExtension;

namespace Cyverex.ServiceManager.ActiveDirectory.Lookup;

internal sealed class DirectoryLookupService : IDirectoryLookupService
{
    /// <summary>
    /// Number of GUIDs joined into one filter per request; for example, 70 ids become batches of
    /// 30, 30 and 10.
    /// </summary>
    private const int chunkSize = 30;

    private readonly ILog logger;

    private readonly IRequestService requestService;

    private readonly IQueryFactory queryFactory;

    private readonly IAdDomainManager adDomainManager;

    private readonly ILinkLookupService linkLookupService;

    public DirectoryLookupService(IRequestService requestService,
        ILinkLookupService linkLookupService,
        IQueryFactory queryFactory,
        IAdDomainManager adDomainManager,
        ILog logger)
    {
        this.logger = logger;
        this.queryFactory = queryFactory;
        this.requestService = requestService;
        this.adDomainManager = adDomainManager;
        this.linkLookupService = linkLookupService;
    }

    /// <summary>
    /// Returns at most one object per distinct id; ids not found in any pass are simply absent from
    /// the result, with no error.
    /// </summary>
    public async Task<IEnumerable<GraphObject>> LookupIdsAsync(IEnumerable<string> ids,
        IEnumerable<string> properties,
        IEnumerable<string>? partitionIds = null,
        string? forestId = null,
        bool showDeleted = false)
    {
        EnsureArg.IsNotNull(ids);

        this.logger.Debug($"AD lookup. Ids: {ids.Count()}");

        var result = new Dictionary<string, GraphObject>();

        // Deduplication matters because every completion check compares the number collected with
        // ids.Count(); with duplicate ids the counts could never match, so every pass would run.
        ids = ids.Distinct();

        var partitions = Enumerable.Empty<Partition>();

        // Partitions are derived only when the caller supplies none: from the given forest, or
        // else from every forest GetForestsAsync returns, whose details are fetched together and
        // awaited with Task.WhenAll.
        if (partitionIds is null || !partitionIds.Any())
        {
            if (!string.IsNullOrEmpty(forestId))
            {
                partitions = (await this.adDomainManager.GetForestInfoAsync(forestId)).Partitions;
            }
            else
            {
                var forests = await this.adDomainManager.GetForestsAsync(null);

                var findForestInfo = forests.Select(a =>
                    this.adDomainManager.GetForestInfoAsync(a.Id)
                ).ToArray();

                var forestInfo = await Task.WhenAll(findForestInfo);

                partitions = forestInfo.SelectMany(a => a.Partitions);
            }

            // Keeps only accessible partitions, and drops schema partitions unless they are
            // managed.
            partitions = partitions.Where(a => a.Accessible &&
                (a.Managed || a.Type != PartitionType.Schema));

            // ORDER BY Managed DESC, Disabled ASC, IsRoot DESC, ContextName.Length ASC, ContextId
            partitionIds = partitions.OrderByDescending(a => a.Managed)
                .ThenBy(a => a.Disabled)
                .ThenByDescending(a => a.IsRoot)
                .ThenBy(a => a.ContextName.Length)
                .Select(a => a.ContextId).ToArray();
        }

        // Either the caller's ids or the derived list can be empty; with nothing to search, the
        // empty result is returned at once.
        if (partitionIds is null ||
            !partitionIds.Any())
        {
            return result.Values;
        }

        await this.SearchAsync(partitionIds, ids, properties, partialReplica: false, deleted: false, forestWide: false, result);

        // Deleted objects are searched only on request, and only while some ids are still
        // unresolved.
        if (showDeleted && result.Count() != ids.Count())
        {
            await this.SearchAsync(partitionIds, ids, properties, partialReplica: false, deleted: true, forestWide: false, result);
        }

        // The last pass runs against the global catalog with the forest-wide option. When
        // partitions were derived here, one context id per forest name is used: the first in the
        // filtered, unsorted sequence. Caller-supplied ids are reused as given, because partitions
        // stays empty then.
        if (result.Count() != ids.Count())
        {
            var findPartialIds = partitionIds;

            if (partitions.Any())
            {
                findPartialIds = partitions.DistinctBy(a => a.ForestName)
                    .Select(a => a.ContextId);
            }

            await this.SearchAsync(findPartialIds, ids, properties, partialReplica: true, deleted: false, forestWide: true, result);
        }

        this.logger.Debug($"AD lookup completed. Result: {result.Values.Count}");

        return result.Values;
    }

    public async Task<IEnumerable<GraphObject>> LookupLinksAsync(string objectPath,
        string linkProperty,
        bool useGlobalCatalog,
        IEnumerable<string> properties)
    {
        EnsureArg.IsNotNull(objectPath);

        this.logger.Debug($"AD link lookup. Path: {objectPath} Property: {linkProperty}");

        // With useGlobalCatalog false, the direct queries carry the avoidGlobalCatalog option;
        // with true they carry no custom options.
        var customOpts = useGlobalCatalog ? null :
            new Dictionary<string, StringValues>
            {
                { "avoidGlobalCatalog", true.ToString() }
            };

        var linkInfo = this.linkLookupService.GetDerivedLinkInfo("microsoft.ad.directoryObject", linkProperty);

        // A single-valued link is read directly and yields zero or one object; no reverse-link
        // search is done for it.
        if (!linkInfo.MultiValued)
        {
            var outGoing = await this.requestService.TryGetAsync(GraphPath.Build(objectPath, linkProperty),
                attributes: properties,
                flow: ExecutionFlow.IgnoreExternalCancellation,
                customOptions: customOpts);

            return outGoing is not null
                ? new[] { outGoing }
                : Enumerable.Empty<GraphObject>();
        }

        var result = await this.requestService.SearchAllAsync(GraphPath.Build(objectPath, linkProperty),
            attributes: properties,
            flow: ExecutionFlow.IgnoreExternalCancellation,
            customOptions: customOpts);

        // A reverse property means matching links can also be held by objects in other partitions.
        // These are found with a linkContains filter on the reverse property, matched against this
        // object's id.
        if (linkInfo.ReversedProperty is not null)
        {
            var path = this.queryFactory.CreatePath($"{objectPath}");

            var partitionId = path.GetPartitionId();
            var forestId = path.GetForestId();

            // The object path may carry only a partition id; the forest is then taken from that
            // partition's ForestName.
            if (string.IsNullOrEmpty(forestId))
            {
                var part = await this.adDomainManager.GetByIdAsync(partitionId);

                forestId = part.ForestName;
            }

            var forest = await this.adDomainManager.GetForestInfoAsync(forestId);

            var contexts = forest.Partitions.Where(a => a.ContextId != null &&
                a.Type is PartitionType.Domain or PartitionType.Configuration);

            if (useGlobalCatalog)
            {
                customOpts = new Dictionary<string, StringValues>()
                {
                    { "useGlobalCatalog", true.ToString() }
                };
            }

            // The object's own partition is skipped, because the first search already returned its
            // links.
            foreach (var context in contexts.Where(a => !a.ContextId.IsIdEqual(partitionId)))
            {
                // exclude already found partition links
                try
                {
                    var crossPartResult = await this.requestService.SearchAllAsync(GraphPath.BuildAdEntity(context.ForestName, context.ContextId, "directoryObjects"),
                            attributes: properties,
                            options: new[]
                            {
                                new FilterOption($"microsoft.ad.linkContains(property={linkInfo.ReversedProperty}, value='{path.GetDirectoryObjectId()}')")
                            });

                    // Removes objects whose id is already in result; for example, if result holds
                    // A and B and this partition returns B and C, only C is added.
                    crossPartResult = crossPartResult.Where(crossPartResult =>
                        !result.Any(r => r.GetId() == crossPartResult.GetId())).ToList();

                    if (crossPartResult.Any())
                    {
                        this.logger.Info($"Found {crossPartResult.Count} more cross partition links. Name: {linkInfo.Property} Entity: {objectPath}");

                        result.AddRange(crossPartResult);
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one partition is logged at Info level and the loop goes on, so
                    // the method returns whatever links were already gathered.
                    this.logger.Info($"Failed to enum cross part links. Entity: {objectPath}", ex);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Visits partitions in the order given. TryAdd keeps the first object found for an id, so
    /// earlier partitions and earlier passes win. The loop stops once every distinct id is
    /// collected.
    /// </summary>
    private async Task SearchAsync(IEnumerable<string> partitionIds,
        IEnumerable<string> ids,
        IEnumerable<string> properties,
        bool partialReplica,
        bool deleted,
        bool forestWide,
        Dictionary<string, GraphObject> collected)
    {
        foreach (var partId in partitionIds)
        {
            // Only the still-missing ids are requested. For example, with 3 ids where the first
            // partition finds 2, the next partition is asked for just 1.
            var result = await this.ContextSearchAsync(partId, properties, ids.Except(collected.Keys), partialReplica, deleted, forestWide);

            result.ForEach(a => collected.TryAdd(a.GetId(), a));

            if (collected.Count == ids.Count())
            {
                break;
            }
        }
    }

    /// <summary>
    /// Any exception is logged as a warning and yields an empty result for this partition, so
    /// SearchAsync goes on to the next partition instead of failing.
    /// </summary>
    private async Task<IEnumerable<GraphObject>> ContextSearchAsync(string partitionId,
        IEnumerable<string> properties,
        IEnumerable<string> ids,
        bool partialReplica,
        bool deleted,
        bool forestWide)
    {
        try
        {
            this.logger.Debug($"AD lookup over context: {partitionId} Id count: {ids.Count()} Partial: {partialReplica} Deleted: {deleted} Forest wide: {forestWide}");

            Dictionary<string, StringValues>? customOpts = null;

            // Partial-replica searches go through the global catalog; the forestWide option is
            // added only when that flag is also set, as in the last lookup pass.
            if (partialReplica)
            {
                customOpts = new Dictionary<string, StringValues>()
                {
                    { "useGlobalCatalog", true.ToString() }
                };

                if (forestWide)
                {
                    customOpts.Add("forestWide", true.ToString());
                }
            }

            // The deleted flag chooses the deletedObjects container over directoryObjects within
            // the same partition.
            var path = GraphPath.Build(GraphPath.MsAdDomains,
                partitionId, deleted ? "deletedObjects" : "directoryObjects");

            // Each batch becomes one SearchAllAsync call; the batches are handed to PartitionAsync
            // with a limit of 5.
            var chunks = await ids.Batch(chunkSize)
                  .PartitionAsync(5, async chunk =>
                  {
                      // For example, two GUIDs g1 and g2 give the filter "objectGuid eq g1 or
                      // objectGuid eq g2".
                      var filter = string.Join(" or ", chunk.Select(item =>
                      {
                          return $"objectGuid eq {item}";
                      }));

                      return await this.requestService.SearchAllAsync(path,
                          properties,
                          options: new[] { new FilterOption(filter) },
                          customOptions: customOpts);
                  });

            // Joins the objects from all batches into one list for this partition.
            var result = chunks.SelectMany(a => a).ToList();

            this.logger.Debug($"AD lookup over context {partitionId} completed. Found: {result.Count}");

            return result;
        }
        catch (Exception ex)
        {
            this.logger.Warn("Failed to find by guids", ex);
        }

        return Enumerable.Empty<GraphObject>();
    }
}
