/*
 * Compares entities against their stored history snapshots and writes the differences as diff
 * records into a container tied to the job instance. CreateDiffAsync resolves the configured path,
 * requires history info for its entity type, and then picks one of two routes by the path's first
 * segment. A path starting with "history" merges stored change records over a time window. Any
 * other path reads live entities page by page, matches them to snapshots by original id, and
 * compares properties and links. When no filter was set, it then scans the snapshots for items
 * missing from the live set. Each page builds its own DiffRecordsCollection and is written with
 * one repository call, so records from earlier pages are kept even if a later page fails.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class DifferenceService : IDifferenceService
    {
        /// <summary>
        /// Page size for reading entity sets, and also the number of ids packed into one originalId
        /// filter in ReadSnapshotEntitiesAsync.
        /// </summary>
        private const int entityPageSize = 300;

        /// <summary>
        /// Page size passed to the batch readers that fetch link collections in CompareLinksAsync.
        /// </summary>
        private const int linksPageSize = 300;

        /// <summary>
        /// Number of stored items whose link collections are read together by one pair of batch
        /// readers.
        /// </summary>
        private const int batchSize = 20;

        private readonly ILog logger;

        private readonly ISchema schema;

        private readonly IQueryFactory queryFactory;

        private readonly IBackupGraphComparator comparator;

        private readonly IDynamicRepository repository;

        private readonly IRequestService requestService;

        private readonly IReaderFactory readerFactory;

        private readonly IHistoryService historyService;

        /// <summary>
        /// Resolved once in the constructor; its property names are the ones excluded when merging
        /// change records in ProcessStoredEntitySetAsync.
        /// </summary>
        private readonly IEdmEntityType historyRecordType;

        private readonly IRecordsReplay recordsReplay;

        private readonly IEntityAdapter entityAdapter;

        private readonly ILinkLookupService linkLookupService;

        public DifferenceService(IQueryFactory queryFactory, ISchema schema, IRequestService requestService, IHistoryService historyService, IReaderFactory readerFactory,
            IDynamicRepository repository, IBackupGraphComparator comparator, IRecordsReplay recordsReplay, IEntityAdapter entityAdapter, ILinkLookupService linkLookupService,
            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.historyService = historyService;
            this.repository = repository;
            this.schema = schema;
            this.comparator = comparator;
            this.readerFactory = readerFactory;
            this.recordsReplay = recordsReplay;
            this.entityAdapter = entityAdapter;
            historyRecordType = schema.GetEntityType("cyverex.graph.historyRecord");
            this.linkLookupService = linkLookupService;
        }

        /// <summary>
        /// Only multi-target paths are handled; a single-target path throws NotSupportedException
        /// on either route. Every exception is logged here and rethrown unchanged, so the job
        /// framework still sees the original error.
        /// </summary>
        public async Task<diffActionResult> CreateDiffAsync(IJobActionContext context, diffActionConfig config)
        {
            try
            {
                logger.Info($"Starting the diff action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
                var requestPath = queryFactory.CreatePath(config.path);
                var historyInfo = await historyService.GetEntityInfoAsync(requestPath.EntityType);
                // Without history info there is no snapshot partition to compare against, so the
                // action fails rather than reporting every live item as new.
                if (historyInfo is null)
                {
                    logger.Warn($"There's no history for '{requestPath.EntityType.FullTypeName()}' items");
                    throw new NotFoundException(Errors.Backup_NoTypeHistory, requestPath.EntityType.FullTypeName());
                }

                if (requestPath.FirstLiteral.Equals("history"))
                {
                    if (requestPath.IsMultiTarget)
                        await ProcessStoredEntitySetAsync(context, config, historyInfo);
                    else
                        throw new NotSupportedException();
                }
                else
                {
                    if (requestPath.IsMultiTarget)
                        await ProcessLiveEntitySetAsync(context, config, historyInfo);
                    else
                        throw new NotSupportedException();
                }
                
                // The result only identifies the action; the actual differences have already been
                // written to the repository as a side effect.
                return new diffActionResult
                {
                    id = context.ActionId,
                    name = config.name
                };
            }
            catch(Exception e)
            {
                logger.Error($"Failed to calculate differences.", e);
                throw;
            }
        }

        private async Task<string> GetContainerIdAsync(IJobActionContext context, diffActionConfig action)
        {
            // Single quotes are doubled to escape them inside the OData string literal, so an id
            // such as a'b becomes 'a''b'. Searching before creating lets several diff actions of
            // the same job instance share one container.
            string filter = $"jobInstanceId eq '{context.JobContext.JobInstanceId?.ToString().Replace("'", "''")}'";
            var container = await requestService.SearchFirstAsync(GraphPath.Differences, 
                queryOptions: new FilterOption[] { new FilterOption(filter) });
            
            if(container is null)
            {
                container = new diffContainer
                {
                    jobInstanceId = context.JobContext.JobInstanceId,
                    systemEntity = true,
                    description = context.JobContext.JobInstance.description,
                    name = context.JobContext.JobInstance.name
                };
                container = await requestService.CreateAsync(GraphPath.Differences, container);
            }

            return container.GetId();
        }

        /// <summary>
        /// Reads live entities in pages and looks up the snapshots for each page by original id.
        /// Items without a snapshot are recorded as created, and items whose properties differ are
        /// recorded as changed. Link properties are compared next, and the page's records are
        /// stored before the next page is read.
        /// </summary>
        private async Task ProcessLiveEntitySetAsync(IJobActionContext context, diffActionConfig config, EntityHistoryInfo historyInfo)
        {
            logger.Info($"Processing {config.path} Filter:{config.filter}");
            var requestPath = queryFactory.CreatePath(config.path);
            await context.Messages.ReportAsync(Messages.Job_DiffProcessingPath, config.path);

            var liveIds = new List<string>();
            var containerId = await GetContainerIdAsync(context, config);

            var reader = readerFactory.CreateReader(config.path, config.filter, null, new TopOption[] { new TopOption(entityPageSize) });
            while (!reader.Finished)
            {
                var liveItems = entityAdapter.AdaptEntities(await reader.ReadNextAsync(), true);
                // An empty page ends the loop even if the reader has not reported Finished.
                if (!liveItems.Any()) 
                    break;

                context.ThrowIfCancellationRequested();
                var ids = liveItems.Select(item => item.GetOriginalId());
                // liveIds accumulates across all pages and is used after the loop to decide which
                // snapshots no longer have a live counterpart.
                liveIds.AddRange(ids);

                var storedItems = await ReadSnapshotEntitiesAsync(historyInfo, ids);
                var historyRecords = new Dictionary<string, List<GraphObject>>();

                var diffRecords = new DiffRecordsCollection(containerId, schema, requestPath.EntityType, entityAdapter);
                foreach (var liveItem in liveItems)
                {
                    var itemOriginalId = liveItem.GetOriginalId();
                    // Matching uses the original id, because the snapshot's own id differs from
                    // the live item's id.
                    var storedItem = storedItems.FirstOrDefault(item => item.GetOriginalId() == itemOriginalId);
                    if (storedItem is null)
                    {
                        logger.Debug($"New discovered object id {itemOriginalId}");
                        diffRecords.AddCreatedItem(liveItem);
                    }
                    else
                    {
                        // A zero-tick fromTime counts as unset. When it is set, change records
                        // from fromTime onward (with no upper bound) are applied to the snapshot
                        // before comparing. They are also kept newest-first under the snapshot id
                        // so CompareLinksAsync can replay link changes for the same item.
                        if(config.fromTime != null && config.fromTime.Value.Ticks != 0)
                        {
                            var currentHistoryItems = await ReadHistoryRecordsAsync(storedItem.GetId(), config.fromTime.Value, null);
                            historyRecords[storedItem.GetId()] = currentHistoryItems.OrderByDescending(item => item.Get<DateTimeOffset>(nameof(historyRecord.snapshotDateTime))).ToList();
                            recordsReplay.ApplyStructuredPropsChanges(storedItem, currentHistoryItems, Array.Empty<string>());
                        }

                        // The third argument is passed as false; only a non-empty change set
                        // produces a diff record.
                        var changedItems = comparator.Compare(storedItem, liveItem, false).CollectedChanges;
                        if (changedItems.Any())
                        {
                            diffRecords.AddChanges(storedItem, changedItems);
                            logger.Info($"Object was changed. Id {itemOriginalId}");
                        }
                    }
                }

                // Links are compared only for items that have a snapshot; newly created items are
                // not in storedItems and get no link diff.
                if(historyInfo.Links != null)
                {
                    foreach (var linkProperty in historyInfo?.Links)
                    {
                        await CompareLinksAsync(context, storedItems, linkProperty, historyRecords, diffRecords);
                    }
                }

                if (diffRecords.Items.Any())
                    await repository.CreateAsync("DiffRecords", diffRecords.Items);
            }

            // Deletion detection runs only without a filter. With a filter, live items excluded by
            // it would be missing from liveIds, and their snapshots would wrongly be reported as
            // deleted.
            if(string.IsNullOrEmpty(config.filter))
            {
                var diffRecords = new DiffRecordsCollection(containerId, schema, requestPath.EntityType, entityAdapter);
                await DetectDeletedItemsAsync(context, diffRecords, liveIds, historyInfo, config.path, config.fromTime);
                if (diffRecords.Items.Any())
                    await repository.CreateAsync("DiffRecords", diffRecords.Items);
            }
        }

        /// <summary>
        /// For each entity in a stored history set, reads its change records between fromTime and
        /// toTime and sorts them oldest-first by snapshotDateTime. The records are then merged,
        /// leaving out historyRecord's own properties, into diff records for that entity. Entities
        /// with no records in the window produce nothing.
        /// </summary>
        private async Task ProcessStoredEntitySetAsync(IJobActionContext context, diffActionConfig config, EntityHistoryInfo historyInfo)
        {
            logger.Info($"Processing {config.path} Filter:{config.filter}");
            var requestPath = queryFactory.CreatePath(config.path);
            var containerId = await GetContainerIdAsync(context, config);
            var excludedProps = schema.GetProperties(historyRecordType).Select(item => item.Name).ToArray();
            var reader = readerFactory.CreateReader(config.path, config.filter, null, new TopOption[] { new TopOption(entityPageSize) });
            while (!reader.Finished)
            {
                var entities = await reader.ReadNextAsync();
                if (!entities.Any())
                    break;

                DiffRecordsCollection diffRecords = new DiffRecordsCollection(containerId, schema, requestPath.EntityType, entityAdapter);
                foreach (var entity in entities)
                {
                    var collectedHistoryRecords = await ReadHistoryRecordsAsync(entity.GetId(), config.fromTime, config.toTime);
                    if (collectedHistoryRecords != null && collectedHistoryRecords.Any())
                    {
                        collectedHistoryRecords = collectedHistoryRecords.OrderBy(item => item.Get<DateTimeOffset>(nameof(historyRecord.snapshotDateTime))).ToList();
                        var mergedRecords = recordsReplay.MergeRecords(collectedHistoryRecords, excludedProps, historyInfo.Links);
                        diffRecords.AddMergedRecords(entity, mergedRecords);
                    }
                }

                if (diffRecords.Items.Any())
                {
                    await repository.CreateAsync("DiffRecords", diffRecords.Items);
                }
            }
        }

        /// <summary>
        /// Builds a filter on lastStateId, adding inclusive bounds only for times with non-zero
        /// ticks. With only toTime set, the filter reads "lastStateId eq 'x' and snapshotDateTime
        /// le &lt;time&gt;". Times use the round-trip "O" format, and all matching records are read
        /// at once.
        /// </summary>
        private async Task<IList<GraphObject>> ReadHistoryRecordsAsync(string snaphotId, DateTime? fromTime, DateTime? toTime)
        {
            string filter = $"{nameof(historyRecord.lastStateId)} eq '{snaphotId?.Replace("'", "''")}'";
            if (toTime.HasValue && toTime.Value.Ticks != 0)
                filter += $" and {nameof(historyRecord.snapshotDateTime)} le {toTime.Value.ToString("O")}";
            if (fromTime.HasValue && fromTime.Value.Ticks != 0)
                filter += $" and {nameof(historyRecord.snapshotDateTime)} ge {fromTime.Value.ToString("O")}";

            var reader = readerFactory.CreateReader(GraphPath.ChangeRecords, filter, null);
            return await reader.ReadAllAsync();
        }

        /// <summary>
        /// Takes managedSystemId from the first item at the live path and scans that system's
        /// snapshots for original ids absent from liveIds. If no live item or id is found, nothing
        /// is reported as deleted.
        /// </summary>
        private async Task DetectDeletedItemsAsync(IJobActionContext context, DiffRecordsCollection diffRecords, 
            IEnumerable<string> liveIds, EntityHistoryInfo historyInfo, string path, DateTime? fromTime)
        {
            logger.Info($"Detecting deleted items. Path: {path}");
            var managedSystemId = (await requestService.SearchFirstAsync(path, new string[] { "managedSystemId" },
                flow: ExecutionFlow.NonPersistent))?.Get<string>("managedSystemId");
            if(managedSystemId is null)
            {
                logger.Info($"Unable to determine a managed system Id for path {path}");
                return;
            }

            var escapedSystemId = managedSystemId.Replace("'", "''");
            string filter = null;
            // Without fromTime, only snapshots not yet marked deleted are candidates. With
            // fromTime, snapshots deleted on or after that time are included too.
            if (fromTime.HasValue && fromTime.Value.Ticks != 0)
            {
                filter = $"(managedSystemId eq '{escapedSystemId}') and " +
                    $"(deletedDateTime eq null or deletedDateTime ge {fromTime.Value.ToString("O")})";
            }
            else
            {
                filter = $"managedSystemId eq '{escapedSystemId}' and deletedDateTime eq null";
            }

            // Only ids are selected during the scan; the full snapshot is fetched just for items
            // that turn out to be missing.
            var select = new string[] { "originalId", "id" };
            var reader = readerFactory.CreateReader($"history/{historyInfo.Partition.name}", filter, select);
            while (!reader.Finished)
            {
                var existingItems = await reader.ReadNextAsync();
                if (!existingItems.Any())
                    break;

                foreach (var existing in existingItems)
                {
                    // liveIds holds every live original id seen during the run, so this is a
                    // linear search over all of them for each snapshot.
                    if (!liveIds.Contains(existing.GetOriginalId()))
                    {
                        try
                        {
                            var snaphotItem = await requestService.GetAsync(new string[] { "history", historyInfo.Partition.name, existing.GetId() });

                            diffRecords.AddDeletedItem(snaphotItem);
                        }
                        catch(Exception e)
                        {
                            logger.Warn($"Failed to retrieve a deteled item snapshot. Type: {historyInfo.Partition.entityType} Id: {existing.GetId()}", e);
                        }
                    }
                }

                // Cancellation is checked once per page of snapshots, after the page's deleted
                // items have been collected.
                context.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Compares a link property between snapshots and live data, processing stored items in
        /// batches of batchSize. For each batch, one batch reader reads live links from the items'
        /// original paths and another reads stored links from their snapshot paths. When history
        /// was collected, it is replayed onto the stored links first. Links are then matched by
        /// original id: if stored holds A and B and live holds B and C, C is added and A is
        /// removed.
        /// </summary>
        private async Task CompareLinksAsync(IJobActionContext context, IEnumerable<GraphObject> storedItems, string linkProperty, 
            Dictionary<string, List<GraphObject>> historyRecords, DiffRecordsCollection diffRecords)
        {
            logger.Debug($"Analyzing {linkProperty} links");
            await context.Messages.ReportAsync(Messages.Job_BackupAnalyzingLinks, linkProperty);
            // Keeps only items whose type supports this link property, and materializes the result
            // so that Skip and Count do not rerun the filter.
            storedItems = storedItems.Where(item => linkLookupService.IsValidLink(item.GetObjectType(), linkProperty)).ToArray();
            int skip = 0;
            while (true)
            {
                var batch = storedItems
                    .Skip(skip)
                    .Take(batchSize)
                    .ToArray();

                if (!batch.Any())
                    break;

                var originalPaths = batch.Select(item => $"{item.GetOriginalPath()}/{linkProperty}").ToArray();
                var storedPaths = batch.Select(item => $"{item.GetObjectPath()}/{linkProperty}").ToArray();

                var rightReader = readerFactory.CreateBatchReader(originalPaths, null, pageSize: linksPageSize);
                await rightReader.InitAsync();

                var leftReader = readerFactory.CreateBatchReader(storedPaths, null, pageSize: linksPageSize);
                await leftReader.InitAsync();

                var idxEntity = 0;
                // The index passed to ReadAllAsync selects the path at the same position in
                // originalPaths and storedPaths. This keeps both readers aligned with batch order.
                for (; idxEntity < batch.Length; idxEntity++)
                {
                    context.ThrowIfCancellationRequested();
                    var liveLinks = entityAdapter.AdaptEntities(await rightReader.ReadAllAsync(idxEntity), false);
                    var storedLinks = (await leftReader.ReadAllAsync(idxEntity)).ToList();

                    // Entries exist only when fromTime was set, and they are keyed by the snapshot
                    // id, which is the id of batch items.
                    if (historyRecords.TryGetValue(batch[idxEntity].GetId(), out List<GraphObject> collectedHistoryRecords) &&
                        collectedHistoryRecords.Any())
                    {
                        await recordsReplay.ApplyLinkChangesAsync(storedLinks, collectedHistoryRecords, linkProperty);
                    }

                    var removedLinks = storedLinks.Where(item => !liveLinks.Any(subItem => subItem.GetOriginalId() == item.GetOriginalId())).ToArray();
                    var addedLinks = liveLinks.Where(item => !storedLinks.Any(subItem => subItem.GetOriginalId() == item.GetOriginalId())).ToArray();

                    if (addedLinks.Any() || removedLinks.Any())
                        diffRecords.AddLinkChange(batch[idxEntity], linkProperty, addedLinks, removedLinks);
                }

                // Advancing by the batch length makes the next Skip return an empty batch once
                // every item is handled, which ends the loop.
                skip += batch.Count();
                logger.Debug($"{linkProperty} link for {skip} of {storedItems.Count()} items are processed.");

            }
        }

        /// <summary>
        /// Looks up snapshots by original id in chunks of entityPageSize, each chunk as one
        /// OR-joined filter. For example, 650 ids produce three requests of 300, 300 and 50. Top
        /// equals the chunk length, so each request returns at most one item per id in the chunk.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> ReadSnapshotEntitiesAsync(EntityHistoryInfo historyInfo, IEnumerable<string> ids, 
            string extraFilter = null)
        {
            var result = new List<GraphObject>();

            var skip = 0;
            while (true)
            {
                var idsChunk = ids.Skip(skip).Take(entityPageSize).ToArray();
                if (!idsChunk.Any())
                    break;

                // Each id is escaped by doubling single quotes. An optional extra filter is ANDed
                // with the id filter, with both sides in parentheses so the OR chain keeps its
                // meaning.
                var joinedFilter = string.Join(" or ", idsChunk.Select(item => $"originalId eq '{item?.Replace("'", "''")}'"));
                if (!string.IsNullOrEmpty(extraFilter))
                    joinedFilter = $"({joinedFilter}) and ({extraFilter})";
                var queryOptions = new QueryOption[]
                {
                    new TopOption(idsChunk.Count()),
                    new FilterOption(joinedFilter)
                };
                var snapshotItems = await requestService.SearchPageAsync(new string[] { "history", historyInfo.Partition.name },
                    options: queryOptions, flow: ExecutionFlow.NonPersistent);
                result.AddRange(snapshotItems);

                skip += idsChunk.Count();
            }

            return result;
        }
    }
}
