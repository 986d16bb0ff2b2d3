/*
 * Groups change records that belong to one logical change by giving them a shared correlationId.
 * The checkpoint overload reads every change record of a managed system's snapshots, reduces each
 * to a RecordCorrelation holding its link properties, and compares every pair by back links,
 * deletions and undeletions; each match copies an existing correlation id or creates a new one,
 * and flagged entries are then patched. The per-record overload runs for one deleted entity and
 * tags matching unchanged records of the previous snapshot with that record's correlation id. Link
 * names, reverse links and back-link checks all come from linkLookupService.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class CorrelationService : ICorrelationService
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly ILinkLookupService linkLookupService;
    private readonly IReaderFactory readerFactory;

    public CorrelationService(IRequestService requestService,
        ILinkLookupService linkLookupService,
        IReaderFactory readerFactory,
        ILog logger
        )
    {
        this.logger = logger;
        this.requestService = requestService;
        this.linkLookupService = linkLookupService;
        this.readerFactory = readerFactory;
    }

    /// <summary>
    /// Queries are scoped to one managed system at a time. For example, checkpoints {last A, prev
    /// null} and {last B, prev A} of system S give the ids [A, B]: the null is mapped to
    /// Guid.Empty, dropped, and the duplicate A is removed.
    /// </summary>
    public async Task CorrelateRecordsAsync(IEnumerable<checkpoint> checkPoints)
    {
        foreach (var checkPointGrp in checkPoints.GroupBy(item => item.managedSystemId))
        {
            var systemId = checkPointGrp.Key;
            var checkPointIds = checkPointGrp
                .SelectMany(item => new[] { item.lastSnapshotId, item.prevSnapshotId ?? Guid.Empty })
                .Where(item => item != Guid.Empty)
                .Distinct()
                .ToArray();

            await CorrelateRecordsAsync(checkPointIds, systemId);
        }
    }

    public async Task CorrelateRecordsAsync(checkpoint checkPoint, historyRecord record, GraphObject entity)
    {
        // A previous snapshot is needed because the candidates are searched in it; only deletions
        // are handled.
        if (checkPoint.prevSnapshotId == null) return;

        if (record.changeType != objectChangeType.deleted) return;

        var objectType = entity.GetObjectType();

        // A candidate qualifies when each of its modified properties was only removed, never
        // added, and is a back link of the entity's type. All returns true on an empty sequence,
        // so a candidate with no modified properties also qualifies.
        if (objectType.IsOfficeObjectType() && entity.IsSynced())
        {
            var candidates = await GetRecordsAsync(checkPoint, entity);
            var correllationRecords = new List<GraphObject>();

            foreach (var candidate in candidates)
            {
                var isCorrelatedRecord = candidate.GetModifiedProps().All(name 
                    => candidate.IsValueSet(HistoryRecordProps.MakeRemoved(name)) 
                    && !candidate.IsValueSet(HistoryRecordProps.MakeAdded(name))
                    && linkLookupService.GetLinkInfo(objectType, name)?.IsBackLink == true
                    );

                if (isCorrelatedRecord)
                {
                    correllationRecords.Add(candidate);
                }
            }

            if (correllationRecords.Any())
            {
                await SetCorrelatationAsync(correllationRecords, record.GetCorrelationId());
            }
        }
        else if (string.Equals(objectType, "microsoft.exo.mailbox", StringComparison.OrdinalIgnoreCase))
        {
            var candidates = await GetRecordsAsync(checkPoint, entity);
            var correllationRecords = new List<GraphObject>();
            var permissions = new[] 
            {
                "fullAccessPermissions",
                "sendAsPermissions",
                "sendOnBehalfPermissions",
                "otherMailboxPermissions",
            };

            foreach (var candidate in candidates)
            {
                var isCorrelatedRecord = candidate.GetModifiedProps().All(name 
                    => candidate.IsValueSet(HistoryRecordProps.MakeRemoved(name)) 
                    && !candidate.IsValueSet(HistoryRecordProps.MakeAdded(name))
                    && permissions.Contains(name)
                    );

                if (isCorrelatedRecord)
                {
                    correllationRecords.Add(candidate);
                }
            }

            if (correllationRecords.Any())
            {
                await SetCorrelatationAsync(correllationRecords, record.GetCorrelationId());
            }
        }
    }

    private async Task CorrelateRecordsAsync(IEnumerable<Guid> checkPointIds, string systemId)
    {
        // With ids a and b and system O'x the filter is "(checkPointId eq 'a' or checkPointId eq
        // 'b') and managedSystemId eq 'O''x'"; doubling the quote keeps it inside the literal.
        var checkpointFilter = string.Join(" or ", checkPointIds.Select(item => $"{nameof(historyRecord.checkPointId)} eq '{item}'"));
        checkpointFilter = $"({checkpointFilter}) and {nameof(historyRecord.managedSystemId)} eq '{systemId?.Replace("'", "''")}'";
        var correlations = new List<RecordCorrelation>();
        var reader = readerFactory.CreateReader(GraphPath.ChangeRecords, checkpointFilter, null);

        // Pages are read until the reader reports Finished or returns an empty page.
        while (!reader.Finished)
        {
            var records = await reader.ReadNextAsync();

            if (!records.Any())
            {
                break;
            }

            foreach (var record in records)
            {
                var correlation = new RecordCorrelation(
                    record.GetId(),
                    record.GetOriginalId(),
                    record.GetCorrelationId(),
                    record.GetCheckpointId(),
                    record.GetChangeType()
                    );
                var linkProps = GetLinkProps(record);
                var type = record.GetNestedType();

                foreach (var linkProp in linkProps)
                {
                    // Only link properties that have a reverse link are recorded, since the
                    // back-link check looks the reverse name up on the other record.
                    var reverseLinkProp = linkLookupService.GetReverseLink(type, linkProp);

                    if (!string.IsNullOrEmpty(reverseLinkProp))
                    {
                        var addedIds = GetLinkIds(record, HistoryRecordProps.MakeAdded(linkProp));
                        var removedIds = GetLinkIds(record, HistoryRecordProps.MakeRemoved(linkProp));

                        correlation.Links[linkProp] = new CorrelationProperty
                        {
                            ReverseLink = reverseLinkProp,
                            Ids = addedIds,
                            RemovedIds = removedIds
                        };
                    }
                }

                // Records with no usable links can only take part as a deleted or undeleted side,
                // so other records are dropped before the pairwise pass.
                if (correlation.Links.Any() || correlation.ChangeType == objectChangeType.deleted || correlation.ChangeType == objectChangeType.undeleted)
                {
                    correlations.Add(correlation);
                }
            }
        }

        // Each unordered pair is compared once, in read order. Because a pair is skipped only when
        // both sides already have ids, a record correlated earlier passes its id to later
        // partners, so groups grow transitively: if A matches B and then A matches C, all three
        // share one id.
        for (int i = 0; i < correlations.Count; i++)
        {
            var left = correlations[i];

            for (int j = i + 1; j < correlations.Count; j++)
            {
                var right = correlations[j];

                CorrelateBackLinks(left, right);
                CorrelateDeletions(left, right);
                CorrelateUndeletions(left, right);
            }
        }

        // Only entries flagged Updated are written, each with its own single-property patch.
        foreach (var correlation in correlations.Where(item => item.Updated))
        {
            var patch = new GraphObject();
            patch.Set(nameof(historyRecord.correlationId), correlation.CorellationId);
            await requestService.UpdateAsync(
                new[] { GraphPath.ChangeRecords, correlation.RecordId },
                patch
                );
        }
    }

    private void CorrelateBackLinks(RecordCorrelation left, RecordCorrelation right)
    {
        // Two records that both already carry ids are left alone, even if their ids differ.
        if (right.CorellationId != null && left.CorellationId != null)
        {
            return;
        }

        // Left's property P matches when right has P's reverse property Q, and either both added
        // sets point at each other's ObjectId or both removed sets do.
        foreach (var linkProp in left.Links)
        {
            // A missing reverse property on the right skips only this property, so later link
            // properties of the left record are still compared.
            if (!right.Links.TryGetValue(linkProp.Value.ReverseLink, out var targetLinkProp))
            {
                continue;
            }

            var isMatchingAddedLinks = targetLinkProp.Ids.Any(item => item.IsIdEqual(left.ObjectId))
                                    && linkProp.Value.Ids.Any(item => item.IsIdEqual(right.ObjectId));

            if (!isMatchingAddedLinks)
            {
                var isMatchindRemovedLinks = targetLinkProp.RemovedIds.Any(item => item.IsIdEqual(left.ObjectId))
                    && linkProp.Value.RemovedIds.Any(item => item.IsIdEqual(right.ObjectId));

                if (!isMatchindRemovedLinks)
                {
                    continue;
                }
            }

            // An existing id is kept in preference to a new one so earlier groupings are extended
            // rather than split. The new id is formatted as 32 hex digits without hyphens.
            var correllationId = left.CorellationId
                ?? right.CorellationId
                ?? Guid.NewGuid().ToString("N");
            left.CorellationId = right.CorellationId = correllationId;
            // One matching property is enough for the pair.
            return;
        }
    }

    private void CorrelateDeletions(RecordCorrelation left, RecordCorrelation right)
    {
        if (right.CorellationId != null && left.CorellationId != null)
        {
            return;
        }

        // Deletions are only paired within the same checkpoint.
        if (right.CheckpointId != left.CheckpointId)
        {
            return;
        }

        RecordCorrelation? deletedEntity = null;
        RecordCorrelation? childEntity = null;

        // The deleted record is paired with an unchanged record that has link changes, in either
        // order.
        if (left.ChangeType == objectChangeType.deleted && right.ChangeType == objectChangeType.none && right.Links.Any())
        {
            deletedEntity = left;
            childEntity = right;
        }
        else if (right.ChangeType == objectChangeType.deleted && left.ChangeType == objectChangeType.none && left.Links.Any())
        {
            deletedEntity = right;
            childEntity = left;
        }
        else
        {
            return;
        }

        // Every removed id of every link property must be the deleted entity's ObjectId. For
        // example, a child whose only link lost exactly the deleted object matches, while one that
        // also lost another object does not. An empty RemovedIds set passes All.
        var isMatchingDeletions = childEntity.Links.All(linkProp => 
            linkProp.Value.RemovedIds.All(item => item.IsIdEqual(deletedEntity.ObjectId)));

        if (isMatchingDeletions)
        {
            var correllationId = left.CorellationId 
                ?? right.CorellationId 
                ?? Guid.NewGuid().ToString("N");
            left.CorellationId = right.CorellationId = correllationId;
        }
    }

    private void CorrelateUndeletions(RecordCorrelation left, RecordCorrelation right)
    {
        if (right.CorellationId != null && left.CorellationId != null)
        {
            return;
        }

        if (right.CheckpointId != left.CheckpointId)
        {
            return;
        }

        RecordCorrelation? undeletedEntity = null;
        RecordCorrelation? childEntity = null;

        // The undeleted record is paired with an unchanged record that has link changes, in either
        // order.
        if (left.ChangeType == objectChangeType.undeleted && right.ChangeType == objectChangeType.none && right.Links.Any())
        {
            undeletedEntity = left;
            childEntity = right;
        }
        else if (right.ChangeType == objectChangeType.undeleted && left.ChangeType == objectChangeType.none && left.Links.Any())
        {
            undeletedEntity = right;
            childEntity = left;
        }
        else
        {
            return;
        }

        // Either all added ids or all removed ids across the child's link properties must point to
        // the undeleted entity.
        var isMatchingUndeleltions = childEntity.Links.All(linkProp =>
            linkProp.Value.Ids.All(item => item.IsIdEqual(undeletedEntity.ObjectId)))
            || childEntity.Links.All(linkProp => linkProp.Value.RemovedIds.All(item => item.IsIdEqual(undeletedEntity.ObjectId)));

        if (isMatchingUndeleltions)
        {
            var correllationId = left.CorellationId
                ?? right.CorellationId
                ?? Guid.NewGuid().ToString("N");
            left.CorellationId = right.CorellationId = correllationId;
        }
    }

    private async Task SetCorrelatationAsync(IEnumerable<GraphObject> records, string corellationId)
    {
        // One patch object is built once and sent for every record.
        var patch = new GraphObject();
        patch.Set(nameof(historyRecord.correlationId), corellationId);

        foreach (var record in records)
        {
            // A failed update is logged as a warning and the loop continues with the next record.
            try
            {
                await requestService.UpdateAsync(
                    GraphPath.Build(new[] { GraphPath.ChangeRecords, record.GetId() }),
                    patch
                    );
                logger.Info($"Overrided corellation Id {corellationId} Record: {record}");
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to override corellation Id. Record: {record}", e);
            }
        }
    }

    private Task<List<GraphObject>> GetRecordsAsync(checkpoint checkPoint, GraphObject entity)
    {
        // prevSnapshotId is non-null here because the caller returns earlier when it is null; only
        // unchanged records of that snapshot with the same originalId are searched.
        var filter = $"{nameof(historyRecord.checkPointId)} eq '{checkPoint.prevSnapshotId}'"
                            + $" and {nameof(historyRecord.originalId)} eq '{entity.GetOriginalId()?.Replace("'", "''")}'"
                            + $" and {nameof(historyRecord.changeType)} eq '{objectChangeType.none}'";
        var records = requestService.SearchAllAsync(
            GraphPath.ChangeRecords,
            options: new FilterOption[]
            {
                new(filter),
            });

        return records;
    }

    private IEnumerable<string> GetLinkIds(GraphObject record, string linkProp)
    {
        // Keys are compared with ==, so the property name must match exactly. A value may be a
        // single linked object or a list of them; both are turned into original ids and duplicates
        // collapse in the set.
        var linkRecordIds = record.Properties
            .Where(item => linkProp == item.Key)
            .SelectMany(item =>
            {
                if (item.Value is GraphObject linkObject)
                {
                    return new[] { linkObject };
                }

                return item.Value as IEnumerable<GraphObject>;
            })
            .Where(item => item != null)
            .Select(item => item.GetOriginalId())
            .ToHashSet();

        return linkRecordIds;
    }

    private IEnumerable<string> GetLinkProps(GraphObject record)
    {
        // Records without a nested type have no resolvable links and yield an empty set.
        var type = record.Get<string>("nestedType");

        if (type == null)
        {
            return Array.Empty<string>();
        }

        // Only modified properties that linkLookupService accepts as links for the type are kept,
        // ignoring case when removing duplicates.
        var props = record.GetModifiedProps().Where(item => linkLookupService.IsValidLink(type, item)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return props;
    }
}
