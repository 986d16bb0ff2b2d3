/*
 * Turns backup change events (entity creation, modification, deletion and link changes) into
 * history records and saves them through the request service. Each public entry point first checks
 * ShouldReportChanges and returns early for reconciliation set states. It then asks the change
 * processor for per-property changes and passes each batch to AddHistoryRecordAsync. That method
 * builds a historyRecord, filters its properties through SetModifiedProps, runs every handler's
 * PreCreateAsync, saves the record, updates the counters and then runs every handler's
 * PostCreateAsync. The ignored-property set is built once in the constructor and shared by all
 * calls.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using constants = Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Backup;

public class RecordsCollector : IRecordsCollector
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly ISchema schema;
    /// <summary>
    /// Holds every structural property of the base entity type except DeletedDateTime and
    /// ObjectLocations, so changes to common base properties never yield records, while deletion
    /// timestamps and location changes still can.
    /// </summary>
    private readonly HashSet<string> ignoredProps;
    private readonly IRestoreTracker tracker;
    private readonly IRecordHandler[] handlers;
    private readonly IRecordChangeProcessor changeProcessor;
    private readonly IAnnotationLookup annotationLookup;
    public RecordsCollector(ISchema schema, IRestoreTracker tracker, IRequestService requestService, IFactory<IRecordHandler> handlers, IAnnotationLookup annotationLookup, IRecordChangeProcessor changeProcessor, ILog logger)
    {
        this.logger = logger;
        this.schema = schema;
        this.tracker = tracker;
        this.requestService = requestService;
        // Handlers are materialized once; this array order is the order used for both the
        // pre-create and post-create passes.
        this.handlers = handlers.GetInstances().ToArray();
        this.changeProcessor = changeProcessor;
        this.annotationLookup = annotationLookup;
        var entityType = schema.GetEntityType("cyverex.graph.entity");
        ignoredProps = schema.GetStructuralProps(entityType).Where(item => item != constants.PropName.DeletedDateTime && item != constants.PropName.ObjectLocations).ToHashSet();
    }

    public async Task AddLinkChangeAsync(LinkChange linkChange, EntitySetState setState, historyRecordKind kind, IBackupCounters backupCounters)
    {
        if (!this.ShouldReportChanges(setState))
        {
            return;
        }
        IEnumerable<RecordLinkPropChange> changes = Enumerable.Empty<RecordLinkPropChange>();
        // The kind is forwarded to AddHistoryRecordAsync, so a generated change keeps its flag and
        // later skips the collected-property check in SetModifiedProps; non-generated changes are
        // processed with no correlated changes.
        if (kind.HasFlag(historyRecordKind.generated))
        {
            changes = await this.changeProcessor.ProcessGeneratedLinkChangesAsync(linkChange, setState);
        }
        else
        {
            changes = await this.changeProcessor.ProcessLinkChangesAsync(linkChange, null, setState);
        }
        if (changes != null && changes.Any())
        {

            foreach (var changesItem in changes)
            {
                // The record describes linkChange.Entity, but its lastStateId comes from the
                // entity carried by each processed change.
                await this.AddHistoryRecordAsync(backupCounters, changesItem.Values, linkChange.Entity, objectChangeType.modified, setState, changesItem.Entity.GetId(), changesItem.CorrelationId, changesItem.SourceId, changesItem.ChangeTime, kind);
            }
        }
    }

    public async Task AddLinkChangesAsync(LinkChange linkChange, IEnumerable<CorrelatedLinkChange> correlatedChanges, EntitySetState setState, IBackupCounters backupCounters)
    {
        if (!this.ShouldReportChanges(setState))
        {
            return;
        }
        var propChanges = await this.changeProcessor.ProcessLinkChangesAsync(linkChange, correlatedChanges, setState);
        // Each property change is recorded for the link owner first; then its correlated changes
        // are recorded against their own entities and set states, with kind correlated.
        foreach (var propChange in propChanges)
        {
            await this.AddHistoryRecordAsync(backupCounters, propChange.Values, linkChange.Entity, objectChangeType.modified, setState, propChange.Entity.GetId(), propChange.CorrelationId, propChange.SourceId, propChange.ChangeTime);
            if (propChange.CorrelatedChanges?.Any() == true)
            {
                foreach (var correlatedChangeItem in propChange.CorrelatedChanges)
                {
                    await this.AddHistoryRecordAsync(backupCounters, correlatedChangeItem.Values, correlatedChangeItem.Entity, objectChangeType.modified, correlatedChangeItem.SetState, correlatedChangeItem.Entity.GetId(), correlatedChangeItem.CorrelationId, correlatedChangeItem.SourceId, correlatedChangeItem.ChangeTime, historyRecordKind.correlated);
                }
            }
        }
    }

    public async Task AddDeletionAsync(LastStateWriteResult writeResult, EntitySetState setState, IBackupCounters backupCounters)
    {
        if (!this.ShouldReportChanges(setState))
        {
            return;
        }
        // A deletion is recorded as one change to DeletedDateTime whose new value is the snapshot
        // creation time, which is why DeletedDateTime is kept out of ignoredProps.
        await this.AddHistoryRecordAsync(backupCounters, 
            new GraphChange[] { new GraphChange { Property = constants.PropName.DeletedDateTime, NewValues = setState.SnapshotState.CreationTime } },
            writeResult.Entity, 
            objectChangeType.deleted, 
            setState, 
            correlationId: writeResult.CorrelationId);
    }

    /// <summary>
    /// Returns the processor results of all writes combined; writes whose kind is not Created,
    /// PostCreated or Modified add nothing.
    /// </summary>
    public async Task<IEnumerable<RecordPropChange>> AddEntityRecordsAsync(IEnumerable<LastStateWriteResult> lastStateWrites, EntitySetState setState, IBackupCounters backupCounters)
    {
        if (!this.ShouldReportChanges(setState))
        {
            return Enumerable.Empty<RecordPropChange>();
        }
        List<RecordPropChange> commitList = new List<RecordPropChange>();
        foreach (var lastStateWrite in lastStateWrites)
        {
            IEnumerable<RecordPropChange> commits = Enumerable.Empty<RecordPropChange>();
            if (lastStateWrite.Kind == LastStateUpdateKind.Created || lastStateWrite.Kind == LastStateUpdateKind.PostCreated)
            {
                commits = await this.AddCreationAsync(backupCounters, lastStateWrite.Entity, setState, lastStateWrite.CorrelationId);
            }
            else if (lastStateWrite.Kind == LastStateUpdateKind.Modified)
            {
                commits = await this.AddModificationAsync(backupCounters, lastStateWrite.Changes, lastStateWrite.Entity, setState, lastStateWrite.CorrelationId);
            }
            if (commits?.Any() == true)
            {
                commitList.AddRange(commits);
            }
        }
        return commitList;
    }

    private async Task<IEnumerable<RecordPropChange>> AddModificationAsync(IBackupCounters backupCounters, IEnumerable<GraphChange> changes, GraphObject entity, EntitySetState setState, string defaultCorrelationId)
    {
        var propChanges = await this.changeProcessor.ProcessModificationAsync(changes, entity, setState, defaultCorrelationId);
        if (propChanges?.Any() == true)
        {
            foreach (var propChange in propChanges)
            {
                await this.AddHistoryRecordAsync(backupCounters, propChange.Values, entity, propChange.Type, setState, entity.GetId(), propChange.CorrelationId,
                    propChange.SourceId, propChange.ChangeTime);
            }
        }
        // Returns the processor result even when nothing was recorded, which may be null; the
        // caller checks for null before calling Any().
        return propChanges;
    }

    private async Task<IEnumerable<RecordPropChange>> AddCreationAsync(IBackupCounters backupCounters, GraphObject entity, EntitySetState setState, string defaultCorrelationId)
    {
        var propChanges = await this.changeProcessor.ProcessCreationAsync(entity, setState, defaultCorrelationId);
        if (propChanges?.Any() == true)
        {
            foreach (var propChange in propChanges)
            {
                await this.AddHistoryRecordAsync(backupCounters, propChange.Values, entity, propChange.Type, setState, entity.GetId(), propChange.CorrelationId, propChange.SourceId, propChange.ChangeTime);
            }
        }
        return propChanges;
    }

    private async Task AddHistoryRecordAsync(IBackupCounters backupCounters, IEnumerable<GraphChange> changes, GraphObject entity, objectChangeType changeType, 
        EntitySetState setState, string lastStateId = null, string correlationId = null, string origintatingsystemId = null, DateTime? auditTime = null, historyRecordKind kind = historyRecordKind.regular)
    {
        // A null or empty change list produces no record.
        if (changes == null || !changes.Any()) return;
        if (setState.IsReconciliation)
        {
            // The flag is added to whatever kind the caller passed, e.g. correlated becomes
            // correlated plus reconciliation.
            kind |= historyRecordKind.reconciliation;
        }
        var checkpoint = setState?.CheckPoint;
        historyRecord record;
        // lastStateId falls back to the entity's id and auditDateTime falls back to the set
        // state's last seen time; the checkpoint supplies the snapshot time, snapshot id and
        // managed system.
        record = new historyRecord
        {
            changeType = changeType,
            lastStateId = lastStateId ?? entity.GetId(),
            originalId = entity.GetOriginalId(),
            originalObjectPath = entity.GetOriginalPath(),
            snapshotDateTime = checkpoint.lastSnapshotDateTime,
            nestedType = entity.GetObjectType(),
            targetObjectName = GetObjectName(changes, entity, changeType),
            checkPointId = checkpoint.lastSnapshotId.ToString(),
            severity = severity.none,
            managedSystemId = checkpoint.managedSystemId,
            objectId = entity.GetOriginalId(),
            auditDateTime = auditTime ?? setState.GetLastSeenTime(),
            originatingSystemId = origintatingsystemId,
            correlationId = correlationId,
            kind = (int)kind
        };
        // When every change is filtered out, nothing is saved and a warning lists the property
        // names.
        if (!this.SetModifiedProps(record, changes, setState, kind))
        {
            this.logger.Warn($"All changes are ignored. Changes: {string.Join(", ", changes.Select(a => a.Property))} Record: {record}");
            return;
        }
        // Each handler receives the record returned by the one before it; a null record, or one
        // left with no modified properties, stops the chain, suppresses the save and skips all
        // post-create calls.
        foreach (var handler in handlers)
        {
            record = await handler.PreCreateAsync(setState, record, changes, entity);
            if (record != null && record.modifiedProperties?.Any() == true)
            {
                continue;
            }

            this.logger.Info($"Change record suppressed. Target: {entity} Type: {changeType} Props: {string.Join(", ", changes.Select(a => a.Property))}");
            return;
        }
        // Post-create handlers get the record as returned by the create request, after the
        // counters have been updated.
        record = await this.SaveAsync(record, backupCounters, setState);
        foreach (var handler in handlers)
        {
            await handler.PostCreateAsync(setState, record, changes, entity);
        }
    }

    /// <summary>
    /// For ConflictResolved the name is the new ObjectName value; otherwise it is the old one, so a
    /// rename is recorded under the name it had before. Both fall back to the entity's current name
    /// when there is no ObjectName change or its value is not a string.
    /// </summary>
    private string GetObjectName(IEnumerable<GraphChange> changes, GraphObject entity, objectChangeType changeType)
    {
        if (changeType == objectChangeType.ConflictResolved)
        {
            return changes.FirstOrDefault(item => item.Property == constants.PropName.ObjectName)?.NewValues as string ?? entity.GetObjectName();
        }
        return changes.FirstOrDefault(item => item.Property == constants.PropName.ObjectName)?.OldValues as string ?? entity.GetObjectName();
    }

    private async Task<historyRecord> SaveAsync(historyRecord record, IBackupCounters backupCounters, EntitySetState setState)
    {
        try
        {
            record = await this.requestService.CreateAsync<historyRecord>(GraphPath.ChangeRecords, record, ExecutionFlow.Internal);
            if (backupCounters != null)
            {
                // Counters are optional and are incremented by one only after a successful create.
                await backupCounters.OnRecordCreationAsync(1, setState);
            }
            this.logger.Info($"Saved a history record {record}");
            return record;
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Failed to save history record {record}", ex);
            // The failure is rethrown, so remaining changes in the caller's loop and the
            // post-create handlers for this record are not processed.
            throw;
        }
    }

    /// <summary>
    /// Copies each kept change into the record and sets modifiedProperties; returns false when
    /// nothing remains, so the caller skips saving.
    /// </summary>
    private bool SetModifiedProps(historyRecord record, IEnumerable<GraphChange> changes, EntitySetState setState, historyRecordKind kind)
    {
        var modifiedProps = new HashSet<string>();

        foreach (var item in changes.Where(item => !this.ignoredProps.Contains(item.Property)))
        {
            // Non-generated changes must also be collected properties of the set state; generated
            // changes bypass this check, and so do changes passed with a null set state.
            if (!kind.HasFlag(historyRecordKind.generated) && setState != null && !setState.IsCollectedProperty(item.Property))
            {
                this.logger.Info($"Ignoring prop {item.Property}. Obj: {record.GetTargetObjectName()} ");
                continue;
            }

            // New values are stored under the MakeAdded name and old values under the MakeRemoved
            // name; a property with both values null still counts as modified.
            if (item.NewValues != null)
            {
                record.Set(constants.HistoryRecordProps.MakeAdded(item.Property), item.NewValues);
            }

            if (item.OldValues != null)
            {
                record.Set(constants.HistoryRecordProps.MakeRemoved(item.Property), item.OldValues);
            }
            modifiedProps.Add(item.Property);
        }
        if (!modifiedProps.Any())
        {
            return false;
        }
        var nestedType = this.schema.GetEntityType(record.nestedType);
        // The record is dropped only when every modified property is hidden on its nested type; a
        // type the schema does not find skips this check.
        if (nestedType != null && modifiedProps.All(mp => this.annotationLookup.IsHidden(nestedType, mp)))
        {
            if (this.logger.IsInfoEnabled)
            {
                this.logger.Info($"Ignoring hidden CH {record}");
            }
            return false;
        }
        // This is set only on the success path, so the pre-create handlers always start from a
        // non-empty list.
        record.modifiedProperties = modifiedProps.ToArray();
        return true;
    }

    private bool ShouldReportChanges(EntitySetState setState)
    {
        // A null set state counts as not reconciling, so its changes are reported.
        var suppress = setState?.IsReconciliation == true;
        if (suppress && this.logger.IsDebugEnabled)
        {
            this.logger.Debug($"Suppressing reconcile changes " + setState.Type + " " + setState.SystemId);
        }
        return !suppress;
    }
}
