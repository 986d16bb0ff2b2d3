/*
 * Runs a single backup action for one entity set of a managed system: it reads the live entities
 * page by page, saves them as last state, caches and saves their links, and detects deletions.
 * PrepareBackupAsync builds the BackupRequest from the action config, and CreateBackupAsync then
 * consumes it. CreateBackupAsync sets up per-set state through InitializeEntitySetAsync, which
 * shares a SnapshotState across the job's actions and creates or updates the checkpoint. It then
 * takes one of three read paths: a plain full read, a delta read that continues from the stored
 * sync cookie, or a full read of a delta-capable set that captures a fresh cookie first. Links are
 * either expanded inline or read afterwards by parallel batch readers that share one bag of
 * LinkBatch work items.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using Microsoft.VisualStudio.Threading;
using MoreLinq;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using IEdmStructuredType = Microsoft.OData.Edm.IEdmStructuredType;
using IRequestService = Cyverex.ServiceManager.Provider.Contracts.IRequestService;

namespace Cyverex.ServiceManager.Backup;

public class BackupService : IBackupService
{
    #region constructor

    /// <summary>
    /// Page size used whenever the action config leaves pageSize at 0.
    /// </summary>
    private const int defaultEntityPageSize = 500;
    private const int entityPageSizeWithExpand = 100;
    /// <summary>
    /// Every collaborator is injected once in the constructor and only read afterwards, so a single
    /// instance can serve several actions.
    /// </summary>
    private readonly log4net.ILog logger;
    private readonly IQueryFactory queryFactory;
    private readonly IRequestService requestService;
    private readonly IPartitionService partitionService;
    private readonly IReaderFactory readerFactory;
    private readonly IEntityAdapter entityAdapter;
    private readonly ICheckpointService checkpointService;
    private readonly IRecordsCollector recordsCollector;
    private readonly ILastStateWriter lastStateWriter;
    private readonly ILinkBackupService linkBackupService;
    private readonly IAnnotationLookup annotationLookup;
    private readonly ILinkLookupService linkLookupService;
    private readonly IManagementSystems managementSystems;
    private readonly IPreservedRecords preservedRecords;
    private readonly IObjectCounterService counterService;
    private readonly IHistoryService historyService;
    private readonly IChunkReader chunkReader;
    private readonly IDatabaseHealth databaseHealth;
    private readonly IPerfCounterService perfCounterService;
    /// <summary>
    /// Creates a fresh IBackupCounters per action context, so stats are never shared between
    /// actions.
    /// </summary>
    private readonly IFactory<IBackupCounters> countersFactory;
    private readonly IAccessibilityChecker accessibilityChecker;
    private readonly ILiveEntityReader liveEntityReader;
    private readonly ISchema schema;
    private readonly IDisplayTypes displayTypes;
    private readonly IRecycleBin recycleBin;
    /// <summary>
    /// Queue of items that must be backed up ahead of the regular page order; it is consulted
    /// before every page in the plain full read.
    /// </summary>
    private readonly IPriorityBackup priorityBackup;
    /// <summary>
    /// Used only to hash the selected property list into EntitySetState.SelectionHash when hashing
    /// is enabled.
    /// </summary>
    private readonly IHashService hashService;


    public BackupService(IQueryFactory queryFactory, IRequestService requestService, IPartitionService partitionService, ICheckpointService checkpointService,
        IReaderFactory readerFactory, IEntityAdapter entityAdapter, IRecordsCollector recordsCollector, ILinkBackupService linkBackupService, IManagementSystems managementSystems,
        IAnnotationLookup annotationLookup, ILinkLookupService linkLookupService, ILastStateWriter lastStateWriter, IChunkReader chunkReader, IPreservedRecords preservedRecords, IObjectCounterService counterService, IHistoryService historyService,
        IFactory<IBackupCounters> countersFactory, IDatabaseHealth databaseHealth, IPerfCounterService perfCounterService, IAccessibilityChecker accessibilityChecker, ILiveEntityReader liveEntityReader,  IDisplayTypes displayTypes,
        IRecycleBin recycleBin, IPriorityBackup priorityBackup, ISchema schema, IHashService hashService, log4net.ILog logger)
    {
        this.logger = logger;
        this.schema = schema;
        this.requestService = requestService;
        this.queryFactory = queryFactory;
        this.partitionService = partitionService;
        this.readerFactory = readerFactory;
        this.entityAdapter = entityAdapter;
        this.checkpointService = checkpointService;
        this.recordsCollector = recordsCollector;
        this.lastStateWriter = lastStateWriter;
        this.linkBackupService = linkBackupService;
        this.managementSystems = managementSystems;
        this.annotationLookup = annotationLookup;
        this.linkLookupService = linkLookupService;
        this.chunkReader = chunkReader;
        this.preservedRecords = preservedRecords;
        this.counterService = counterService;
        this.historyService = historyService;
        this.countersFactory = countersFactory;
        this.databaseHealth = databaseHealth;
        this.perfCounterService = perfCounterService;
        this.accessibilityChecker = accessibilityChecker;
        this.liveEntityReader = liveEntityReader;
        this.displayTypes = displayTypes;
        this.recycleBin = recycleBin;
        this.priorityBackup = priorityBackup;
        this.hashService = hashService;
    }

    #endregion

    /// <summary>
    /// Returns a result on success or on the known system and space failures, and rethrows every
    /// other error after reporting it.
    /// </summary>
    public async Task<backupActionResult> CreateBackupAsync(IJobActionContext context, BackupRequest request)
    {
        logger.Info($"Starting the backup action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
        EntitySetState setState = null;

        var actionResult = new backupActionResult
        {
            id = context.ActionId,
            name = request.Config.name,
            systemId = request.SystemId,
            entityType = request.TypeName
        };

        // Counters are created before the try so the catch block can still flush them through
        // OnEntitySetCompletionAsync.
        var counters = countersFactory.CreateInstance(context);

        try
        {
            logger.Info($"Processing entity set: {request.Path} ");

            // Both checks run before any state is created, so when they fail setState is still
            // null when the catch block reaches OnEntitySetCompletionAsync.
            await databaseHealth.CheckCollectionThresholdAsync(true);
            await accessibilityChecker.CheckAndThrowAsync(request.Path);

            setState = await InitializeEntitySetAsync(context, request);

            // ChangeTracking was set by PrepareBackupAsync only when the type supports delta and
            // the config enables it.
            if (request.ChangeTracking)
            {
                try
                {
                    await ProcessDeltaEntitySetAsync(context, setState, request, counters);
                }
                catch (CorruptedDeltaException)
                {
                    // quietly retry as fullsync 
                    logger.Warn($"Retrying with empty delta. Path: {request.Path}");
                    // Only one retry is made: an exception thrown by the second
                    // ProcessDeltaEntitySetAsync inside this catch clause skips the sibling catch
                    // below and goes straight to the outer handler.
                    await context.Messages.ReportAsync(Messages.Backup_FullSyncBrokenDelta, this.displayTypes.GetDisplayType(request.TypeName));

                    // Clearing the cookie makes the retry read the delta from the beginning
                    // instead of from the corrupted token.
                    setState.ResetCookie();

                    await ProcessDeltaEntitySetAsync(context, setState, request, counters);
                }
                catch (Exception e)
                {
                    logger.Warn($"Backup failed. Path: {request.Path}", e);
                    throw;
                }
            }
            else
            {
                await ProcessEntitySetAsync(context, setState, request, counters);
            }

            // Runs before the result is filled so the stats returned in GetStats include the
            // completion step.
            await counters.OnEntitySetCompletionAsync(setState);

            logger.Info("Backup action has been completed.");

            // FirstRun is reported as fullSync, so a first collection of a set is always flagged
            // as a full sync.
            actionResult.fullSync = setState.FirstRun;
            actionResult.stats = counters.GetStats();
            actionResult.idleRun = counters.IsIdleRun;

            return actionResult;
        }
        catch (Exception ex)
        {
            await counters.OnEntitySetCompletionAsync(setState);

            // These three failures become a failure result with errors instead of an exception, so
            // the job sees a finished action rather than a thrown one.
            if (ex is SystemNotFoundException or SystemDisabledException or DataCollectionSpaceThresholdException)
            {
                actionResult.executionResult = executionResult.failure;
                actionResult.errors = ex.ToExecutionErrors();

                return actionResult;
            }

            // On cancellation the error message is not reported, but the exception is still logged
            // and rethrown.
            if (!context.IsCancellationRequested)
            {
                await context.Messages.ReportErrorAsync(ex.Message);
            }

            logger.Error("Failed to perform backup.", ex);
            throw;
        }
    }

    /// <summary>
    /// Resolves the managed system, the entity type and the filter from the config, and throws
    /// SystemDisabledException before any path work when the system is disabled.
    /// </summary>
    public async Task<BackupRequest> PrepareBackupAsync(IJobActionContext context, backupActionConfig config, string additionalFilter = null)
    {
        var request = new BackupRequest()
        {
            Config = config,
            CheckpointName = config.checkpointName
        };

        request.System = await managementSystems.GetSystemByPathAsync(config.entitySet);
        request.SystemId = request.System.GetId();
        request.SystemName = request.System.GetObjectName();

        if (request.System.IsDisabled())
        {
            throw new SystemDisabledException(request.System.GetName());
        }

        request.RequestPath = queryFactory.CreatePath(config.entitySet);
        request.TypeName = request.RequestPath.EntityType.FullTypeName();
        request.TypeDisplayName = displayTypes.GetDisplayType(request.TypeName);
        request.Filter = config.filter;
        // Both the type annotation and config.enableChangeTracking must be true; either one false
        // forces the plain full read.
        request.ChangeTracking = annotationLookup.IsDeltaEnabled(request.RequestPath.EntityType) && config.enableChangeTracking;
        request.UseHashing = config.useHashing;

        // Combines filters: with config filter "a" and additional filter "b" the request gets
        // Filter.And("a", "b"); with no config filter it gets "b" alone.
        if (!additionalFilter.IsEmpty())
        {
            request.Filter = request.Filter.IsEmpty() ? additionalFilter : Filter.And(request.Filter, additionalFilter);
        }

        return request;
    }

    /// <summary>
    /// Builds the EntitySetState for this action, choosing between first run, delta, reconciliation
    /// or forced full reset through the checkpoint.
    /// </summary>
    private async Task<EntitySetState> InitializeEntitySetAsync(IJobActionContext context, BackupRequest request)
    {
        // The SnapshotState lives in the job's runtime variables under "SnapshotState", so every
        // action of the same job sees one instance, its Id and JobId.
        var snapshotState = context.JobContext.RuntimeVariables.GetOrAdd("SnapshotState", new SnapshotState(this.logger, this.schema, context, this.checkpointService));

        logger.Debug($"Preparing entity set {request.Path} for backup. Action: {context.ActionId}");

        var entitySet = snapshotState.GetEntitySet(request.SystemId, request.TypeName, request.CheckpointName);

        // A set left over for the same system, type and checkpoint is removed so the
        // AddEntitySetAsync below registers a fresh one.
        if (entitySet != null)
        {
            snapshotState.RemoveEntitySet(entitySet);
        }

        // reconciliationPeriod is taken as hours, e.g. 24 gives a 24-hour reset period; null means
        // no reconciliation.
        TimeSpan? resetPeriod = request.Config.performReconciliation ? TimeSpan.FromHours(request.Config.reconciliationPeriod) : null;

        var partition = await partitionService.GetOrCreatePartitionAsync(request.TypeName, snapshotState.Id, true);

        var lastCheckPoint = await checkpointService.FindCheckPointAsync(partition, request.SystemId, snapshotState.JobId, request.CheckpointName);

        // Only change tracking sets compare against the stored checkpoint props; plain sets never
        // force a reset here.
        if (lastCheckPoint != null && request.ChangeTracking)
        {
            var checkpointProps = await checkpointService.GetPropsAsync(lastCheckPoint.id);

            // Example: checkpoint links {owners} and configured links {owners, members} give the
            // new link members, which returns true.
            if (CheckNewDeltaLinks(checkpointProps, request) || CheckNewDeltaStructuredProps(checkpointProps, request))
            {
                await context.Messages.ReportAsync(Messages.Backup_FullSyncChangedLinks, request.TypeDisplayName);

                // do a full sync reset -
                resetPeriod = TimeSpan.MinValue;
            }
        }

        // The last argument is always false here; the reset period chosen above decides whether
        // the checkpoint starts over.
        var checkPoint = await checkpointService.CreateOrUpdateAsync(lastCheckPoint, request.SystemId, snapshotState.Id, snapshotState.JobId, snapshotState.CreationTime, partition, request.CheckpointName, resetPeriod, false);

        entitySet = await snapshotState.AddEntitySetAsync(partition, request.TypeName, checkPoint, request.ChangeTracking);

        // First run logs the initial-collection event with the system name; other runs log plain
        // backup, delta or reconciliation.
        if (entitySet.FirstRun)
        {
            await context.Messages.LogEventAsync(null, null, EventLogId.BackupInitialCollection, null, null,
                request.TypeDisplayName, request.SystemName);
        }
        else
        {
            var logId = EventLogId.BackingUp;

            if (request.ChangeTracking)
            {
                logId = entitySet.IsReconciliation ? EventLogId.BackupReconciliation : EventLogId.BackingUpDelta;
            }

            await context.Messages.LogEventAsync(null, null, logId, null, null,
                request.TypeDisplayName);
        }

        // selection

        entitySet.SelectedProps = request.Config.selectedProperties;
        // The selection is copied onto the state so the read paths below can build SelectOption
        // from it.
        entitySet.UseHashing = request.Config.useHashing;

        if (entitySet.UseHashing)
        {
            // The hash covers the joined selected names or the literal "all" when nothing is
            // selected; a null hash becomes 0.
            entitySet.SelectionHash = hashService.GetHash(entitySet.SelectedProps?.Any() == true ? PropName.JoinValues(entitySet.SelectedProps) : "all") ?? 0;
        }

        return entitySet;
    }

    /// <summary>
    /// Plain full read: every page is saved, at most one link is expanded inline, and unseen stored
    /// items are marked deleted at the end.
    /// </summary>
    private async Task ProcessEntitySetAsync(IJobActionContext context, EntitySetState entitySetState, BackupRequest request, IBackupCounters counters)
    {
        // Note: batch processing is not implemented for full sync as it may cause odd side effects later.
        var links = GetActionBackupLinks(entitySetState.Type, request);
        logger.Info($"Processing {request.Path} Expand: {string.Join(",", links.Select(i => i.Property))} Filter:{request.Filter}");

        // GetPageSizeOption turns pageSize 0 into 500 and keeps any other value as given.
        var options = new List<QueryOption>
        {
            GetPageSizeOption(request.Config)
        };

        // expand only soft coded links
        var expandProperty = links.Where(item => !item.IsBackLink && item.SearchExpandable && !item.MultiValued)
            ?.FirstOrDefault()?.Property;

        // Only the first forward, search-expandable, single-valued link is expanded; other links
        // are not read by this path.
        if (expandProperty != null)
        {
            options.AddRange(new QueryOption[]
            {
                new ExpandOption(expandProperty)
            });
        }

        var incrementalChanges = false;

        // With a selection, incrementalChanges is true unless the selection counts as all, so
        // partial selections are saved as incremental updates.
        if (entitySetState.SelectedProps?.Any() == true)
        {
            options.Add(new SelectOption(entitySetState.SelectedProps));
            incrementalChanges = !entitySetState.IsAllSelected;
        }

        var progress = await CreateProgressAsync(context, entitySetState, request, request.RequestPath);
        var reader = CreateReader(request.Path, request.Filter, null, options, null, request.Config.parallelismDegree);

        // The loop is driven only by reader.Finished; an empty page just goes around again.
        while (!reader.Finished)
        {
            IEnumerable<GraphObject> readEntities = null;
            // Urgent items are read by their paths with the same options, and a page from the main
            // reader is only taken when no urgent item yields entities.
            var urgentItems = await this.priorityBackup.DequeueAsync(context, request.Config);

            if (urgentItems?.Any() == true)
            {
                readEntities = await this.liveEntityReader.ReadAdaptedItemsAsync(urgentItems.Select(a => a.Path.ToString(true)), options, context);
            }

            if (readEntities == null || !readEntities.Any())
            {
                readEntities = await this.liveEntityReader.ReadAdaptedItemsAsync(reader, request.Config.auxiliaryCollection, context);

                if (!readEntities.Any())
                {
                    continue;
                }
            }

            // cleanup expanded collections for caching.
            var expanded = PreserveExpandedEntities(readEntities, expandProperty);

            // PreserveExpandedEntities has already moved the expanded property out of each entity,
            // so the saved records do not hold the expanded collection.
            IEnumerable<LastStateWriteResult> processed = null;

            // Auxiliary collections go through SupplementaryUpdateAsync; all others are saved with
            // change tracking on except on the first run.
            if (request.Config.auxiliaryCollection)
            {
                processed = await lastStateWriter.SupplementaryUpdateAsync(readEntities, entitySetState, !entitySetState.FirstRun, context.CancellationToken, counters);
            }
            else
            {
                processed = await lastStateWriter.SaveEntitiesAsync(readEntities, entitySetState, incrementalChanges, !entitySetState.FirstRun, counters, context.CancellationToken);
            }

            if (!entitySetState.FirstRun)
            {
                // Only modified or post-created results that carry changes are checked, and of
                // those only undeleted ones notify preserved records.
                foreach (var entityResult in processed.Where(item => item.Kind is LastStateUpdateKind.Modified or LastStateUpdateKind.PostCreated && item.Changes != null))
                {
                    if (entityResult.IsUndeleted)
                    {
                        await preservedRecords.OnUndeleteAsync(context, entityResult, entitySetState);
                    }
                }
            }

            // Each entity's expanded links are saved after the entity itself, including an empty
            // list when the entity had no value for the property.
            if (expanded != null)
            {
                foreach (var item in expanded)
                {
                    await linkBackupService.SaveLinkedEntitiesAsync(context, item.Key, entitySetState, item.Value, expandProperty, counters);
                }
            }

            // Progress is advanced once per page; the final call after the loop passes true.
            await progress.ProgressAsync();
            readEntities = null;
        }

        await progress.ProgressAsync(true);

        // be sure to set processed link for backup only props
        if (expandProperty != null)
        {
            // Marked after the whole set is read so the link counts as processed only when every
            // page has been saved.
            entitySetState.MarkLinkProcessed(expandProperty);
        }

        // Deletion detection needs every live item to be seen: with a filter, with an auxiliary
        // collection or on the first run it is skipped, since unseen stored items would be marked
        // deleted.
        if (!request.Config.auxiliaryCollection && request.Filter.IsEmpty() && !entitySetState.FirstRun)
        {
            await context.Messages.LogEventAsync(null, null, EventLogId.DetectDeletions, null, null,
                request.TypeDisplayName);

            await DetectDeletedItemsAsync(context, entitySetState, counters);
        }
    }

    /// <summary>
    /// Delta read: continues from the stored cookie, merges duplicate items, caches delta links,
    /// saves changes and records the new delta link on the state.
    /// </summary>
    private async Task ProcessDeltaEntitySetAsync(IJobActionContext context, EntitySetState entitySetState, BackupRequest request, IBackupCounters counters)
    {
        // sharepoint does full sync every now and then
        if (entitySetState.FullSync || entitySetState.FirstRun)
        {
            // With useChangeTrackingOnFullSync set, a full sync or first run still uses the delta
            // query below, just without a stored cookie.
            if (!request.Config.useChangeTrackingOnFullSync)
            {
                await FullSyncDeltaEntitySetAsync(context, entitySetState, request, counters);
                return;
            }
        }

        var requestedLinks = GetActionBackupLinks(entitySetState.Type, request);

        logger.Info($"Processing delta {request.Path} Link count: {requestedLinks.Count()} Filter:{request.Filter} Checkpoint: {entitySetState.CheckPoint}");

        // DeltaOption asks for the change feed; a cookie, when present, is added as the delta
        // token to resume from it.
        var options = new List<QueryOption> { new DeltaOption(), GetPageSizeOption(request.Config) };

        // continue where we left off
        if (!string.IsNullOrEmpty(entitySetState.SyncCookie))
        {
            options.Add(new DeltaTokenOption(entitySetState.SyncCookie));
        }

        // Lookup keys are delta link names, or plain property names during an Active Directory
        // full sync, matched without regard to case.
        var linksLookup = GetDeltaLinksLookup(entitySetState, requestedLinks);

        if (entitySetState.SelectedProps?.Any() == true)
        {
            var selected = entitySetState.SelectedProps;

            // Outside Active Directory the link properties are added to the selection so the delta
            // response carries them; duplicates are removed with Distinct.
            if (!entitySetState.IsActiveDirectory)
            {
                selected = selected.Concat(linksLookup.Select(a => a.Value.Property)).Distinct().ToArray();
            }

            options.Add(new SelectOption(selected));
        }

        var progress = await CreateProgressAsync(context, entitySetState, request, request.RequestPath);
        // Non-null only for Active Directory sets; other sets get null and CreateReader supplies
        // the default headers.
        var headers = CreateDeltaHeaders(entitySetState);

        var reader = CreateReader(request.Path, request.Filter, null, options, headers, request.Config.parallelismDegree);

        while (!reader.Finished)
        {
            var readEntities = await liveEntityReader.ReadAdaptedItemsAsync(reader, request.Config.auxiliaryCollection, context);

            if (!readEntities.Any())
            {
                continue;
            }

            // Merging happens before link caching so each original id is cached and saved once per
            // page.
            readEntities = ProcessDeltaDuplicates(context, readEntities);

            // A page made only of duplicates can end empty after merging, so the loop goes on to
            // the next page without saving.
            if (!readEntities.Any())
            {
                // continue until output happens because input is full of duplicates and modified state is prolonged.
                continue;
            }

            if (linksLookup.Any())
            {
                // Caches link values and removes them from the entities, so they are not saved as
                // plain properties by SaveEntitiesAsync.
                PreserveDeltaLinks(entitySetState, readEntities, linksLookup);
            }

            context.ThrowIfCancellationRequested();

            // Change tracking in the save is off on the first run and during reconciliation, and
            // delete and undelete handling is skipped in the same cases.
            var processed = await lastStateWriter.SaveEntitiesAsync(readEntities, entitySetState, true, !entitySetState.FirstRun && !entitySetState.IsReconciliation, counters, context.CancellationToken);

            if (!entitySetState.FirstRun && !entitySetState.IsReconciliation)
            {
                await ProcessDeltaSaveResultAsync(context, processed, requestedLinks, entitySetState, counters);
            }

            await progress.ProgressAsync();
        }

        await progress.ProgressAsync(true);

        // The delta link from the reader becomes the next run's cookie, together with the link
        // properties handled in this run.
        entitySetState.ReportDeltaProcessed(reader.DeltaLink, linksLookup.Values.Select(p => p.Property));

        logger.Info($"Delta {request.Path} has been processed.");
    }

    /// <summary>
    /// Full read of a delta-capable set: takes the latest delta token first, then reads the live
    /// set and, outside reconciliation, its deleted items.
    /// </summary>
    private async Task FullSyncDeltaEntitySetAsync(IJobActionContext context, EntitySetState entitySetState, BackupRequest request, IBackupCounters counters)
    {
        var links = GetActionBackupLinks(entitySetState.Type, request);
        logger.Info($"Delta entity set full sync {request.Path} Link count: {links.Count()} Filter:{request.Filter} Checkpoint: {entitySetState.CheckPoint}");

        var options = new List<QueryOption>
        {
            GetPageSizeOption(request.Config)
        };

        // This path needs an explicit selection; with none, ArgumentException is thrown before any
        // request is made.
        var selected = entitySetState.SelectedProps;

        if (selected == null || !selected.Any())
        {
            throw new ArgumentException("Selected properties");
        }

        // expandProperty is null here, so the expand option below is not added and
        // ReadLiveLinksAsync gets no expanded property.
        string expandProperty = null;

        if (!expandProperty.IsEmpty())
        {
            options.AddRange(new QueryOption[]
            {
                new ExpandSelectedOption(new ExpandOptionItem(expandProperty, new[] { "id" }))
            });
        }

        var linksLookup = GetDeltaLinksLookup(entitySetState, links);
        // The token is taken before the pages are read, so the next delta run starts from a point
        // no later than the start of this read.
        var lastCookie = await GetCurrentDeltaCookieAsync(request.Path, selected.Concat(linksLookup.Select(a => a.Value.Property)));

        // During reconciliation deletedPath is null; CreateProgressAsync drops the null path and
        // the deleted-item read below is skipped.
        var deletedPath = entitySetState.IsReconciliation ? null : this.recycleBin.GetDeletedEntityPath(request.RequestPath);

        var progress = await CreateProgressAsync(context, entitySetState, request, request.RequestPath, deletedPath);

        // Each page's links are read through ReadLiveLinksAsync before the page is saved.
        await this.ReadEntitySetAsync(context, request.Path, request.Filter, selected, request.Config.parallelismDegree, options, progress, entitySetState, counters,
            readEntities => ReadLiveLinksAsync(context, request.Path, readEntities, linksLookup, expandProperty, request.Config.parallelismDegree, entitySetState));

        if (deletedPath != null)
        {
            await context.Messages.ReportAsync(Messages.Backup_CollectingDeletedItems.SafeFormat(request.TypeDisplayName), severity: severity.informational);
            // Deleted items are read with the same filter, selection and options but without a
            // link callback, so their links are not read.
            await this.ReadEntitySetAsync(context, deletedPath.ToString(true), request.Filter, selected, request.Config.parallelismDegree, options, progress, entitySetState, counters, null);
        }

        await progress.ProgressAsync(true);

        // Records the cookie captured before the read as the processed delta, with the link
        // properties of this run.
        entitySetState.ReportDeltaProcessed(lastCookie, linksLookup.Values.Select(p => p.Property));

        logger.Info($"Delta {request.Path} has been processed.");
    }

    /// <summary>
    /// Reads every page of one path and saves it as change tracked, calling onPageAsync first so it
    /// can work on the entities before they are stored.
    /// </summary>
    private async Task ReadEntitySetAsync(IJobActionContext context, string entitySetPath, string filter, string[] selected, int? parallelismDegree,
        IEnumerable<QueryOption> options, ProgressMessage progress, EntitySetState entitySetState, IBackupCounters counters,
        Func<IEnumerable<GraphObject>, Task> onPageAsync)
    {
        var reader = this.CreateReader(entitySetPath, filter, selected, options, null, parallelismDegree);

        while (!reader.Finished)
        {
            var readEntities = await this.liveEntityReader.ReadAdaptedItemsAsync(reader, false, context);

            // Empty pages are skipped without saving or advancing progress; the loop ends only
            // when the reader reports Finished.
            if (readEntities.Any())
            {
                if (onPageAsync != null)
                {
                    await onPageAsync(readEntities);
                }

                // Cancellation is checked after the page callback, so an in-flight link read
                // completes before the page is abandoned.
                context.ThrowIfCancellationRequested();

                await lastStateWriter.SaveEntitiesAsync(readEntities, entitySetState, true,
                    !entitySetState.FirstRun && !entitySetState.IsReconciliation, counters, context.CancellationToken);

                await progress.ProgressAsync();
            }
        }
    }

    /// <summary>
    /// Requests the delta feed with token "latest" and the given selection, reads the first page
    /// and returns the $deltatoken parsed from the delta link, or null when there is no response,
    /// no items or no delta link.
    /// </summary>
    private async Task<string> GetCurrentDeltaCookieAsync(string path, IEnumerable<string> props)
    {
        var options = new QueryOption[] { new DeltaOption(), new DeltaTokenOption("latest"), new SelectOption(props) };

        var response = await requestService.SearchAsync(path, null, options);

        if (response?.Items != null)
        {
            // The delta link is read from the item enumerator after it has moved once, so the
            // first page is fetched before GetDeltaLink is called.
            await response.Items.MoveNextAsync();
            var deltaLink = response.Items.GetDeltaLink();

            if (!deltaLink.IsEmpty())
            {
                return System.Web.HttpUtility.ParseQueryString(deltaLink).Get("$deltatoken");
            }
        }

        return null;
    }

    /// <summary>
    /// Null paths are filtered out, so callers can pass an optional path such as the deleted-items
    /// path directly.
    /// </summary>
    private async Task<ProgressMessage> CreateProgressAsync(IJobActionContext context, EntitySetState entitySetState, BackupRequest request, params IRequestPath[] paths)
    {
        var progress = new ProgressMessage(context, entitySetState, requestService, this.schema, request.TypeDisplayName, this.logger);
        await progress.InitAsync(paths.Where(a => a is not null));
        return progress;
    }

    /// <summary>
    /// Example: pageSize 0 gives $top 500, pageSize 250 gives $top 250.
    /// </summary>
    private TopOption GetPageSizeOption(backupActionConfig actionConfig)
    {
        return new TopOption(actionConfig.pageSize == 0 ? defaultEntityPageSize : actionConfig.pageSize);
    }

    /// <summary>
    /// Builds one LinkBatch per entity and link property, caches expanded values that need no
    /// further request, then drains the batches with parallel readers.
    /// </summary>
    public async Task ReadLiveLinksAsync(IJobActionContext context, string basePath, IEnumerable<GraphObject> entities,
        IDictionary<string, LinkPropInfo> links, string expandedProperty, int parallelismDegree, EntitySetState setState)
    {
        // Null or empty input returns before any logging or requests.
        if (entities == null || !entities.Any())
        {
            return;
        }

        if (this.logger.IsInfoEnabled)
        {
            this.logger.Info($"Reading live links. Path: {basePath} Props: {PropName.JoinValues(links.Select(a => a.Key))}");
        }

        // Link batches go into a ConcurrentBag because several ReadLinkAsync calls take from it
        // and add to it at the same time.
        var linkBatches = new ConcurrentBag<LinkBatch>(links.Values.SelectMany(propertyInfo =>
        {
            // Only the property named by expandedProperty is taken from the entity's own values;
            // every other property always gets a LinkBatch.
            var isExpanded = propertyInfo.Property.Is(expandedProperty);

            var batches = new List<LinkBatch>();

            foreach (var entity in entities)
            {
                if (isExpanded)
                {
                    // necessary evil
                    var value = entity.Get(propertyInfo.Property);

                    // The expanded value is removed from the entity whether or not it is cached,
                    // so it never reaches storage as a plain property.
                    if (value != null)
                    {
                        entity.Remove(propertyInfo.Property);
                    }

                    // preserve links partial links from expansion - this is be for owners/members because CPX does not support page size > 20 'value' it does page hard capped to 20.
                    // $expand=owners($top=999) returns $top=20, unaffected by page size 
                    if (value is IEnumerable<GraphObject> enumerable && enumerable.Count() < 20)
                    {
                        // Example: an expanded collection of 5 items is cached and needs no
                        // request, while one of exactly 20 may be a capped page and still gets a
                        // LinkBatch.
                        setState.CacheLinkItems(entity, enumerable, propertyInfo.Property);
                        continue;
                    }

                    if (value is GraphObject singleValue)
                    {
                        // A single expanded object is always complete, so it is cached and no
                        // request is queued.
                        setState.CacheLinkItem(entity, singleValue, propertyInfo.Property);
                        continue;
                    }
                }

                batches.Add(new LinkBatch
                {
                    Entity = entity,
                    PropInfo = propertyInfo,
                    Path = GraphPath.Build(basePath, entity.GetOriginalId(), propertyInfo.Property)
                });
            }

            return batches;
        }));

        // Zero or a negative degree falls back to 7 readers.
        if (parallelismDegree <= 0)
        {
            parallelismDegree = 7;
        }

        // Readers are named by type and index, e.g. with degree 7 "Type_1" to "Type_7"; each sends
        // batches of 20 requests asking for up to 999 ids per link.
        var readers = await Task.WhenAll(Enumerable.Range(1, parallelismDegree).Select(idx => ReadLinkAsync($"{setState.Type}_{idx}", batchSize: 20, readTopSize: 999, setState, linkBatches, context.CancellationToken)));

        if (this.logger.IsInfoEnabled)
        {
            // readers holds each reader's count of read link items, so the sum is the total read
            // for this page.
            this.logger.Info($"Reading live links. Path: {basePath} Props: {PropName.JoinValues(links.Select(a => a.Key))} Total count: {readers?.Sum()}");
        }
    }

    /// <summary>
    /// Drains the shared bag in groups of up to batchSize and caches each response as link items of
    /// the entity. A request error fails the read. A cancellation ends only this reader, and whatever
    /// it took in that batch is not put back.
    /// </summary>
    async Task<int> ReadLinkAsync(string readerName, int batchSize, int readTopSize, EntitySetState setState, IProducerConsumerCollection<LinkBatch> linkBatches, CancellationToken token)
    {
        // readCount sums the linked items cached by this reader only.
        var readCount = 0;
        var selected = new[] { "id" };
        var options = new TopOption[] { new(readTopSize) };

        do
        {
            var batch = new List<KeyValuePair<LinkBatch, BatchReadItem>>();

            for (var i = 0; i < batchSize; i++)
            {
                if (!linkBatches.TryTake(out var entry))
                {
                    break;
                }

                // A continuation entry requests its NextPath as is; a first read requests only id
                // with the $top option.
                var readItem = !entry.NextPath.IsEmpty()
                    ? new BatchReadItem
                    {
                        Path = entry.NextPath
                    }
                    : new BatchReadItem
                    {
                        Props = selected,
                        Path = entry.Path,
                        Options = options
                    };

                // SingleValued follows the link property, so single-valued links are read as one
                // object instead of a collection.
                readItem.SingleValued = !entry.PropInfo.MultiValued;

                batch.Add(new KeyValuePair<LinkBatch, BatchReadItem>(entry, readItem));
            }

            if (batch.Any())
            {
                if (this.logger.IsDebugEnabled)
                {
                    var props = PropName.JoinValues(batch.Select(a => a.Key.PropInfo.Property).Distinct());
                    this.logger.Debug($"Link batch read {readerName} Props: {props} Size: {batch.Count} Left: {linkBatches.Count}");
                }

                List<BatchReadResponse> result = null;

                try
                {
                    // Responses are matched to entries by index below, so the result list is taken
                    // to follow the order of the items sent.
                    result = await this.requestService.BatchReadAsync(batch.Select(a => a.Value));
                }
                catch (Exception e)
                {
                    this.logger.Error($"Link batch read {readerName} failed.", e);
                    throw;
                }

                if (token.IsCancellationRequested)
                {
                    this.logger.Warn($"Link batch read {readerName} is cancelled.");
                    break;
                }

                for (var i = 0; i < result.Count; i++)
                {
                    var response = result[i];
                    var entry = batch[i];

                    if (response.Entities?.Any() == true)
                    {
                        setState.CacheLinkItems(entry.Key.Entity, response.Entities, entry.Key.PropInfo.Property);

                        var count = response.Entities.Count();
                        readCount += count;

                        if (this.logger.IsDebugEnabled)
                        {
                            this.logger.Debug($"Link batch response {readerName} Property: {entry.Key.PropInfo} Count: {count}");
                        }
                    }

                    // A next link puts a new entry back in the bag with NextPath set, so a later
                    // batch of any reader fetches the next page of the same link.
                    if (!response.NextLink.IsEmpty())
                    {
                        // this call is ok
                        // we read 20 capped pages. This gives server chance to host read more attributes for each member for instance.
                        linkBatches.TryAdd(new LinkBatch { Entity = entry.Key.Entity, Path = entry.Key.Path, NextPath = entry.Key.Path + response.NextLink, PropInfo = entry.Key.PropInfo });
                    }
                }

                // Loops while the bag still holds entries; a batch that took nothing ends its pass
                // and the condition is checked again.
                batch = null;
            }
        }
        while (linkBatches.Any());

        return readCount;
    }

    /// <summary>
    /// Marks as deleted every history record of this system without deletedDateTime whose original
    /// id was not seen in this run.
    /// </summary>
    private async Task DetectDeletedItemsAsync(IJobActionContext context, EntitySetState entitySetState, IBackupCounters counters)
    {
        logger.Info("Discovering deleted items.");

        // The system id is put into the filter text between single quotes, and records that
        // already have a deletedDateTime are excluded.
        var filter = $"(managedSystemId eq '{entitySetState.SystemId}') and (deletedDateTime eq null)";
        var reader = this.CreateReader(GraphPath.Build("history", entitySetState.Partition.name), filter, new[] { "originalId", "id" }, null);

        while (!reader.Finished)
        {
            context.ThrowIfCancellationRequested();

            var readEntities = await reader.ReadNextAsync();

            // Unlike the read loops above, an empty page ends the scan instead of asking for
            // another page.
            if (!readEntities.Any())
            {
                break;
            }

            foreach (var entity in readEntities)
            {
                // A null state means the live read did not return this original id, so the stored
                // record is taken as deleted.
                var state = entitySetState.GetEntityState(entity.GetOriginalId());

                if (state == null)
                {
                    var writeResult = await lastStateWriter.MarkDeletedAsync(entity.GetId(), entitySetState, counters, context.CancellationToken);

                    // Links are deleted only when the mark changed the record; preserved records
                    // are told about every mark.
                    if (writeResult.Kind == LastStateUpdateKind.Modified)
                    {
                        await linkBackupService.DeleteLinksAsync(context, writeResult, entitySetState, counters);
                    }

                    await preservedRecords.OnDeleteAsync(context, writeResult, entitySetState);
                }
            }

            context.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Process duplicated items in the delta query. This is a workaround for challenge the 'order does not exist in property filter'.
    /// Combine and extra stats from it for final decision.
    /// </summary>
    private IEnumerable<GraphObject> ProcessDeltaDuplicates(IJobActionContext context, IEnumerable<GraphObject> entities)
    {
        // If every original id occurs once, the group count equals the item count and the input is
        // returned unchanged.
        var grouped = entities.GroupBy(item => item.GetOriginalId());

        if (grouped.Count() == entities.Count())
        {
            return entities;
        }

        // Example: items A with 3 properties, A with 5 properties and B give [A with 5 properties
        // plus any of the other A's missing keys, B].
        var output = new List<GraphObject>();

        foreach (var group in grouped)
        {
            // no dups
            if (group.Count() == 1)
            {
                output.Add(group.First());
            }
            else
            {
                // only store longest (assuming - means, that it has most fields). This maintains assumption karma for 'deleted date'.
                var targetEntity = group.OrderByDescending(item => item.GetPropertyNames().Count()).First();

                // The target keeps its own values; other items only fill keys that are not set on
                // it yet.
                foreach (var item in group.Where(item => item != targetEntity))
                {
                    foreach (var p in item)
                    {
                        if (!targetEntity.IsValueSet(p.Key))
                        {
                            targetEntity.Set(p.Key, p.Value, false);
                        }
                    }
                }

                output.Add(targetEntity);
            }
        }

        return output;
    }

    /// <summary>
    /// Every reader gets the search id and backup headers; the parallelism header is added only for
    /// a degree above 0, so null or 0 leaves it out.
    /// </summary>
    private IPageReader CreateReader(string path, string filter, string[] props, IEnumerable<QueryOption> options, IDictionary<string, StringValues> headers = null, int? parallelDegree = null)
    {
        if (headers == null)
        {
            // Callers may pass null; a new dictionary is created so the header helpers below
            // always have one to fill.
            headers = new Dictionary<string, StringValues>();
        }

        RequestExtension.AddSearchIdOption(headers);
        RequestExtension.AddBackupOption(headers);

        if (parallelDegree > 0)
        {
            RequestExtension.AddParallelismOption(headers, parallelDegree.Value);
        }

        return readerFactory.CreateReader(path, filter, props, options?.ToArray(), headers);
    }

    /// <summary>
    /// True for Active Directory sets on a forced full sync or first run, which changes both the
    /// headers and the link lookup keys.
    /// </summary>
    private bool IsActiveDirectoryFullSync(EntitySetState setState)
    {
        return setState.IsActiveDirectory && (setState.FullSync || setState.FirstRun);
    }

    private Dictionary<string, StringValues> CreateDeltaHeaders(EntitySetState setState)
    {
        if (setState.IsActiveDirectory)
        {
            if (IsActiveDirectoryFullSync(setState))
            {
                // An Active Directory full sync asks for full values rather than incremental ones.
                return new Dictionary<string, StringValues> { { "incrementalValues", bool.FalseString } };
            }

            // An Active Directory delta asks for incremental values and query metadata.
            return new Dictionary<string, StringValues>
            {
                { "queryMetadata", bool.TrueString },
                { "incrementalValues", bool.TrueString },
            };
        }

        return null;
    }

    /// <summary>
    /// Keeps forward links that can be expanded in delta and keys them by the name they carry in
    /// the response.
    /// </summary>
    private IDictionary<string, LinkPropInfo> GetDeltaLinksLookup(EntitySetState setState, IEnumerable<LinkPropInfo> requestedLinks)
    {
        var links = requestedLinks.Where(item => !item.IsBackLink && item.DeltaExpandable).ToArray();

        // AD seem to have expandable issue where any @odata.annotation prop is result in odata.nextLink - 
        if (IsActiveDirectoryFullSync(setState))
        {
            return links.ToDictionary(a => a.Property, a => a, StringComparer.OrdinalIgnoreCase);
        }

        // Outside an Active Directory full sync the delta response names links through
        // PropName.MakeDeltaLink, so those names are the keys.
        return links.ToDictionary(a => PropName.MakeDeltaLink(a.Property), a => a, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For each changed result, undeletes rebuild links and notify preserved records, and deletes
    /// remove links and notify preserved records.
    /// </summary>
    private async Task ProcessDeltaSaveResultAsync(IJobActionContext context, IEnumerable<LastStateWriteResult> writeResults, IEnumerable<LinkPropInfo> requestedLinks,
        EntitySetState entitySetState, IBackupCounters counters)
    {
        // The condition reads as (Modified or PostCreated) and Changes not null; other kinds and
        // results without changes are ignored.
        foreach (var entityResult in writeResults.Where(item => item.Kind is LastStateUpdateKind.Modified or LastStateUpdateKind.PostCreated && item.Changes != null))
        {
            if (entityResult.IsUndeleted)
            {
                // handle gracefully, this must not interrupt delta processing.
                try
                {
                    // A link failure is logged and swallowed, so preserved records are still
                    // notified and the remaining results are processed.
                    await linkBackupService.RebuildUndeletedLinksAsync(context, entityResult, requestedLinks.Select(p => p.Property), entitySetState, counters);
                }
                catch (Exception e)
                {
                    logger.Warn($"Failed to rebuild undeleted object links. Entity: {entityResult.Entity}", e);
                }

                // Called after the link rebuild, whether the rebuild succeeded or failed.
                await preservedRecords.OnUndeleteAsync(context, entityResult, entitySetState);
            }
            else if (entityResult.IsDeleted)
            {
                // handle gracefully, this must not interrupt delta processing.
                try
                {
                    await linkBackupService.DeleteLinksAsync(context, entityResult, entitySetState, counters);

                }
                catch (Exception e)
                {
                    logger.Warn($"Failed to process deleted object links. Entity: {entityResult.Entity}", e);
                }

                await preservedRecords.OnDeleteAsync(context, entityResult, entitySetState);
            }
        }
    }

    /// <summary>
    /// Moves link values found in the delta response from each entity into the state's link cache
    /// and removes them from the entity.
    /// </summary>
    private void PreserveDeltaLinks(EntitySetState setState, IEnumerable<GraphObject> entities, IDictionary<string, LinkPropInfo> linkProps)
    {
        var linkCount = 0;

        foreach (var entity in entities)
        {
            // Entities with a deleted time keep all their properties and cache no links.
            if (!entity.IsDeletedTimeSet())
            {
                HashSet<string> removeList = null;

                foreach (var p in entity)
                {
                    var value = p.Value;

                    if (value != null)
                    {
                        // Only collection or single GraphObject values whose key is in the lookup
                        // count as links; scalar values and unknown keys stay on the entity.
                        if (value is IEnumerable<GraphObject> collectionValues)
                        {
                            var linkInfo = GetDeltaLinkInfo(p.Key);

                            if (linkInfo == null)
                            {
                                continue;
                            }

                            // cache for possible reuse in the future in getlinkentities.
                            setState.CacheLinkItems(entity, collectionValues, linkInfo.Property);
                            // The count is taken from the collection as cached.
                            linkCount += collectionValues.Count();
                        }
                        else if (value is GraphObject graphObject)
                        {
                            var linkInfo = GetDeltaLinkInfo(p.Key);

                            if (linkInfo == null)
                            {
                                continue;
                            }

                            // single link
                            setState.CacheLinkItem(entity, graphObject, linkInfo.Property);

                            linkCount++;
                        }
                        else
                        {
                            continue;
                        }

                        // The set is created only when a link is found, so entities without links
                        // allocate nothing.
                        if (removeList == null)
                        {
                            removeList = new HashSet<string>();
                        }

                        removeList.Add(p.Key);
                    }
                }

                // delta link names are queued for backup inside properties, if not removed they persist into storage.
                removeList?.ForEach(a => entity.Remove(a));
            }
        }

        // Returns null for names not in the lookup, which callers treat as not a link.
        LinkPropInfo GetDeltaLinkInfo(string name)
        {
            linkProps.TryGetValue(name, out var linkInfo);
            return linkInfo;
        }
    }

    /// <summary>
    /// Returns null when nothing was expanded; otherwise each entity maps to its adapted expanded
    /// values, and the property is removed from it.
    /// </summary>
    private Dictionary<GraphObject, IEnumerable<GraphObject>> PreserveExpandedEntities(IEnumerable<GraphObject> entities, string linkProperty)
    {
        if (string.IsNullOrEmpty(linkProperty))
        {
            return null;
        }

        var expanded = new Dictionary<GraphObject, IEnumerable<GraphObject>>();

        foreach (var entity in entities)
        {
            var value = entity.Get(linkProperty);

            if (value == null)
            {
                // An entity without a value maps to an empty list, so the caller still calls
                // SaveLinkedEntitiesAsync for it.
                expanded[entity] = Array.Empty<GraphObject>();
            }
            else
            {
                if (value is not IEnumerable<GraphObject> values)
                {
                    // single link to multivalued support
                    var singleValue = value as GraphObject;
                    // A single linked object is wrapped in a one-item array so single and
                    // multi-valued links are handled the same way.
                    values = new GraphObject[] { singleValue };
                }

                expanded[entity] = entityAdapter.AdaptEntities(values);
                entity.Remove(linkProperty);
            }
        }

        return expanded;
    }

    private IEnumerable<LinkPropInfo> GetActionBackupLinks(string type, BackupRequest request)
    {
        // Configured link names are resolved for the type; with allForwardLinks every forward link
        // of the type is added.
        var links = linkLookupService.ResolveNames(type, request.Config.links);

        if (request.Config.allForwardLinks)
        {
            links = links.Concat(linkLookupService.GetForwardLinks(type));
        }

        // Nulls from unresolved names are dropped and duplicates are removed by property name; the
        // array is built once so callers can enumerate it repeatedly.
        return links.Where(a => a != null).DistinctBy(a => a.Property).ToArray();
    }

    /// <summary>
    /// Returns true when the selection holds structural properties that the checkpoint's stored
    /// list lacks; no stored list or an empty one means false.
    /// </summary>
    private bool CheckNewDeltaStructuredProps(CheckpointProps checkpointProps, BackupRequest request)
    {
        if (checkpointProps.Structured == null)
        {
            return false;
        }

        var lastStructured = checkpointProps.Structured.ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!lastStructured.Any())
        {
            return false;
        }

        var requestStructured = request.Config.selectedProperties;

        // An empty selection or one containing "*" is compared as every structural property of the
        // type hierarchy.
        if (requestStructured == null || !requestStructured.Any() || requestStructured?.Contains("*") == true)
        {
            requestStructured = schema.GetTypeHierarchy(request.EntityType, true)?.SelectMany(t => schema.GetStructuralProps(t)).Distinct().ToArray();
        }

        // Example: stored {name, mail} and requested {name, mail, phone} give {phone}, which
        // returns true.
        var newProps = requestStructured.ToHashSet(StringComparer.OrdinalIgnoreCase).Except(lastStructured);

        if (newProps?.Any() == true)
        {
            logger.Error($"New delta structured props added to backup set: {string.Join(",", newProps)}");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true when a delta-expandable forward link is requested that the checkpoint's stored
    /// links lack; with no stored links every requested link counts as new.
    /// </summary>
    private bool CheckNewDeltaLinks(CheckpointProps checkpointProps, BackupRequest request)
    {
        var requestLinks = GetActionBackupLinks(request.TypeName, request).Where(item => !item.IsBackLink && item.DeltaExpandable).ToArray();

        // No delta-expandable links requested means no reset is needed for links.
        if (!requestLinks.Any())
        {
            return false;
        }

        var newLinks = requestLinks.Select(p => p.Property);

        if (checkpointProps.Links != null)
        {
            newLinks = newLinks.Except(checkpointProps.Links);
        }

        if (newLinks.Any())
        {
            logger.Error($"New delta link props added to backup set: {string.Join(",", newLinks)}");
            return true;
        }

        return false;
    }

    /// <summary>
    /// One unit of link-read work for a LinkBatch reader: the owning entity, the link property, its
    /// first-page path and, for continuations, the path of the next page.
    /// </summary>
    sealed internal class LinkBatch
    {
        internal GraphObject Entity { get; set; }

        internal LinkPropInfo PropInfo { get; set; }

        internal string Path { get; set; }

        internal string NextPath { get; set; }
    }
}
