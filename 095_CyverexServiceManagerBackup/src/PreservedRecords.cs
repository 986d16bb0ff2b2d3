/*
 * Decides, when an entity is deleted, which change records from the same operation are kept with
 * it, and clears them on undelete. OnDeleteAsync loads every change record that shares the
 * deletion's correlation ID and strips fields that are not written back. It keeps the records tied
 * to the deleted entity's last state, directly or through links, and writes them as a
 * preservedRecords array onto that last state. OnUndeleteAsync sets that property back to null.
 */
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class PreservedRecords : IPreservedRecords
{
    #region Fields

    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly ILastStateWriter lastStateWriter;
    private readonly ILinkLookupService linkLookupService;
    /// <summary>
    /// Names removed from every change record before it is judged or kept, covering ids, creation
    /// and audit fields.
    /// </summary>
    private readonly string[] strippedProps;

    #endregion
    #region Constructors

    public PreservedRecords(
        IRequestService requestService,
        ILastStateWriter lastStateWriter,
        ILinkLookupService linkLookupService,
        ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.lastStateWriter = lastStateWriter;
        this.linkLookupService = linkLookupService;
        strippedProps =
            new[]
            {
                "persistentId",
                "builtIn",
                "objectId",
                "createdDate",
                "correlationId",
                "initiatorId",
                "initiatorName",
                "auditLogId",
                "auditDateTime",
                "auditCategories"
            };
    }

    #endregion
    #region Methods

    public async Task OnDeleteAsync(
        IJobActionContext context,
        LastStateWriteResult deletion,
        EntitySetState state)
    {
        var correlationId = deletion.CorrelationId;

        // Not expected
        if (deletion.CorrelationId == null)
        {
            // Without a correlation ID the other change records of the operation cannot be found,
            // so nothing is preserved.
            logger.Warn($"No correlation ID on deletion. {deletion.Entity}");

            return;
        }

        // Fetches every change record written under the same correlation ID as the deletion;
        // single quotes are doubled for the OData literal.
        var deletions =
            await requestService.SearchAllAsync(
                GraphPath.ChangeRecords,
                null,
                new[] {new FilterOption("correlationId eq '" + correlationId.Replace("'", "''") + "'")},
                ExecutionFlow.Default,
                null);

        // Nothing deleted along
        if (!deletions.Any())
        {
            return;
        }

        // Re-inserted last state id
        var insertedLastStateId = deletion.LastStateId;

        var preservedRecords = new List<GraphObject>();

        // Check all the deletes: can we restore them?
        foreach (var record in deletions)
        {
            // Remove non-modifiable properties
            strippedProps.All(
                p =>
                {
                    record.Remove(p);

                    // All stops at the first false, so returning true makes it visit every name;
                    // its result is discarded.
                    return true;
                });

            // Last state mentions restored record
            var lastStateId = record.GetLastStateId();

            // A record whose own last state is the deleted entity's last state is kept without any
            // link check.
            if (lastStateId == insertedLastStateId)
            {
                preservedRecords.Add(record);

                continue;
            }

            var preserved = false;
            var linkProps = GetLinkProps(record);
            var nestedType = record.GetNestedType();

            foreach (var prop in linkProps)
            {
                if (GetLinkIds(record, prop).Contains(insertedLastStateId))
                {
                    // This record added or removed a link to the deleted last state. It is kept if
                    // the reverse link is unknown, or if no other record shows a reverse-link
                    // change pointing at this record's last state. Example: the deleted last state
                    // is A; R has last state B and children added {A}, reverse parent. If no other
                    // record's parent ids contain B, R is kept; if one does, R is dropped.
                    var reverse = linkLookupService.GetReverseLink(nestedType, prop);

                    // Not sufficient information to make logic decision
                    if (string.IsNullOrEmpty(reverse))
                    {
                        preserved = true;

                        break;
                    }

                    // Linked last state id
                    var followingStateId = record.GetLastStateId();

                    // All the IDs of reverse properties
                    var all =
                        deletions
                            .Where(r => !ReferenceEquals(r, record))
                            .SelectMany(r => GetLinkIds(r, reverse));

                    // If following state ID has no link change, it indicates we should preserve Delta record
                    if (!all.Contains(followingStateId))
                    {
                        preserved = true;

                        break;
                    }
                }
            }

            if (preserved)
            {
                preservedRecords.Add(record);
            }
        }

        if (!preservedRecords.Any())
        {
            return;
        }

        var changedProps = new GraphObject();

        changedProps.Set(
            "preservedRecords",
            preservedRecords.ToArray());

        // Writes the kept records as a property change on the deleted entity's last state, found
        // by the entity's id.
        await lastStateWriter.UpdateAsync(
            changedProps,
            deletion.Entity.GetId(),
            state,
            context.CancellationToken);
    }

    public async Task OnUndeleteAsync(
        IJobActionContext context,
        LastStateWriteResult undeletion,
        EntitySetState state)
    {
        var changedProps = new GraphObject();

        // Setting the property to null drops the list stored at deletion now that the entity is
        // restored.
        changedProps.Set(
            "preservedRecords",
            null,
            true);

        await lastStateWriter.UpdateAsync(
            changedProps,
            undeletion.Entity.GetId(),
            state,
            context.CancellationToken);
    }

    /// <summary>
    /// Returns the modified property names that the lookup service accepts as links of the record's
    /// nested type, without case-insensitive duplicates. A record without a nested type yields an
    /// empty list.
    /// </summary>
    private IEnumerable<string> GetLinkProps(GraphObject record)
    {
        // Check the record link properties
        var type = record.Get<string>("nestedType");

        // Nested type is mandatory for this algorithm
        if (type == null)
        {
            return Array.Empty<string>();
        }

        // Know container link properties, case-insensitive
        return record
            .GetModifiedProps()
            .Where(item => linkLookupService.IsValidLink(type, item))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects the ids of linked objects from the record's added and removed entries for one link,
    /// whether each entry holds one object or a collection; null entries are skipped and duplicate
    /// ids merged.
    /// </summary>
    private IEnumerable<string> GetLinkIds(
        GraphObject record,
        string linkProp)
    {
        var addedProp = HistoryRecordProps.MakeAdded(linkProp);
        var removedProp = HistoryRecordProps.MakeRemoved(linkProp);

        return
            record
                .Properties
                .Where(item => addedProp == item.Key || removedProp == item.Key)
                .SelectMany(
                    item =>
                    {
                        // FlatModelReader gets a single record object
                        if (item.Value is GraphObject)
                        {
                            return new[] {item.Value as GraphObject};
                        }

                        // ShapedModelReader gets a collection of record objects
                        return (item.Value as IEnumerable<GraphObject>) ?? Array.Empty<GraphObject>();
                    })
                .Where(item => item != null)
                .Select(item => item.GetId())
                .ToHashSet();
    }

    #endregion
}
