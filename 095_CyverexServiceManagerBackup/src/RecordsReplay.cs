/*
 * Rolls stored objects back through history records, where each record lists, for every modified
 * property, the values it removed and the values it added. Undoing a record restores the removed
 * values and drops the added ones. Plain and collection-valued properties are undone on a stored
 * object or built into a separate patch. Collections go through UpdateCollectionValues, which uses
 * the schema to find the element type and then takes a keyed or unkeyed path depending on whether
 * the comparator knows keys for that type. Link properties are undone on a list of stored links,
 * after each linked object in the record is completed from the last-state reader.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup;

public class RecordsReplay : IRecordsReplay
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IGraphSerializer serializer;
    private readonly ILastStateReader lastStateReader;
    private readonly IBackupGraphComparator graphComparator;
    /// <summary>
    /// Used only to tell which modified properties are links, so ApplyStructuredPropsChanges can
    /// leave them to ApplyLinkChangesAsync.
    /// </summary>
    private readonly ILinkLookupService linkLookupService;

    public RecordsReplay(
        IGraphSerializer serializer,
        ILinkLookupService linkLookupService,
        IBackupGraphComparator graphComparator,
        ILastStateReader lastStateReader,
        ISchema schema,
        ILog logger)
    {
        this.logger = logger;
        this.schema = schema;
        this.serializer = serializer;
        this.linkLookupService = linkLookupService;
        this.graphComparator = graphComparator;
        this.lastStateReader = lastStateReader;
    }

    /// <summary>
    /// Completes the added-values collection first, then the removed-values collection, both read
    /// from the record under the history names for linkProperty; the objects are updated in place.
    /// </summary>
    public async Task ApplyObjectHistoryAsync(GraphObject record, string linkProperty)
    {
        await this.ApplyObjectHistoryAsync(record.GetAsGraphCollection(HistoryRecordProps.MakeAdded(linkProperty)));
        await this.ApplyObjectHistoryAsync(record.GetAsGraphCollection(HistoryRecordProps.MakeRemoved(linkProperty)));
    }

    /// <summary>
    /// For each linked object, asks the last-state reader for its remaining properties by type and
    /// id and merges the answer into the object; null or empty input returns at once.
    /// </summary>
    public async Task ApplyObjectHistoryAsync(IEnumerable<GraphObject>? linkedObjects)
    {
        if (linkedObjects == null || !linkedObjects.Any())
        {
            return;
        }

        // Identity properties are not requested, since the type and id are passed to the reader
        // separately.
        string[] immutableProps =
        {
            "id",
            "objectPath",
            "objectType"
        };

        foreach (GraphObject link in linkedObjects)
        {
            IEnumerable<string>? linkProps = link.GetPropertyNames().Except(immutableProps);
            GraphObject? existingValue = await this.lastStateReader.TryReadAsync(link.GetObjectType(), link.GetId(), linkProps);

            if (existingValue == null)
            {
                // The link is left as it appears in the history, which may be only a partial
                // object.
                this.logger.Warn($"Last state not found for linked object {link}");
            }
            else
            {
                // Known cases include object recreation with new id (But the same identity).
                if (link.GetOriginalId() != existingValue.GetOriginalId())
                {
                    this.logger.Warn($"Link to a recreated object updated.\r\n" +
                                     $"   Old: {link}\r\n" +
                                     $"   New: {existingValue}");
                }

                // When reverting an object to older version we could not possible know the link value on the original moment.
                // In that case we use the last known state of the link. With this method we do not overwrite the link property values.
                link.Merge(existingValue, false);
            }
        }
    }

    /// <summary>
    /// Applies records to storedObject in the order given, so a later record overwrites what an
    /// earlier one restored for the same scalar property. A deleted record only stamps
    /// deletedDateTime; any other record undoes each of its modified properties.
    /// </summary>
    public void ApplyStructuredPropsChanges(GraphObject storedObject, IList<GraphObject> records, IEnumerable<string> excluded)
    {
        foreach (GraphObject record in records)
        {
            if (record.GetChangeType() == objectChangeType.deleted)
            {
                // Prefers the record's createdDateTime and falls back to snapshotDateTime; if both
                // are missing, null is set.
                object deletionTime = record.Get("createdDateTime") ?? record.Get("snapshotDateTime");
                storedObject.Set("deletedDateTime", deletionTime, false);
            }
            else
            {
                string[] modifiedProps = record.GetModifiedProps();
                foreach (string nestedProp in modifiedProps)
                {
                    // Exclusions are matched without regard to letter case.
                    if (excluded.Any(item => item.Equals(nestedProp, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    if (linkLookupService.IsValidLink(storedObject.GetObjectType(), nestedProp))
                    {
                        continue;
                    }

                    var removedValues = record.Get(HistoryRecordProps.MakeRemoved(nestedProp));
                    var addedValues = record.Get(HistoryRecordProps.MakeAdded(nestedProp));

                    // If either side is an incremental collection, the collection is patched
                    // element by element, with storedObject as both source and target so the
                    // change lands on it directly.
                    if (removedValues.IsIncrementalCollection() || addedValues.IsIncrementalCollection())
                    {
                        this.UpdateCollectionValues(storedObject, storedObject, removedValues, addedValues, nestedProp);
                    }
                    else if (removedValues != null)
                    {
                        // The removed value is the value before the change, so it is restored;
                        // removed "A" and added "B" leave the property as "A".
                        storedObject.Set(nestedProp, removedValues, false);
                    }
                    else if (addedValues != null)
                    {
                        // With only an added value, the property was empty before the change, so
                        // it is cleared.
                        storedObject.Set(nestedProp, null, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each record that touched linkProperty, completes the added and removed link objects,
    /// then reverses the change on storedLinks, which is changed in place: added links are taken
    /// out and removed links put back, matched by original id. Both collection-valued and
    /// single-valued links are handled.
    /// </summary>
    public async Task ApplyLinkChangesAsync(
        IList<GraphObject> storedLinks,
        IList<GraphObject> records,
        string linkProperty)
    {
        foreach (var record in records)
        {
            var newValues = record.Get(HistoryRecordProps.MakeAdded(linkProperty));
            var oldValues = record.Get(HistoryRecordProps.MakeRemoved(linkProperty));

            if (newValues != null || oldValues != null)
            {
                // Link objects need to be merged (partial) as removed/added lists could not contain complete objects.
                await this.ApplyObjectHistoryAsync(record, linkProperty);

                // Links restoration usually happens on the leaf (deepest object). Since this is recursive we need to consider cases where we are on the parent (middle) level.
                if (newValues is IEnumerable<GraphObject> || oldValues is IEnumerable<GraphObject>)
                {
                    // Each added link is taken out of storedLinks by ProcessRemovedLink.
                    if (newValues is IEnumerable<GraphObject> addedLinkRecords)
                    {
                        foreach (GraphObject addedLinkRecord in addedLinkRecords)
                        {
                            this.ProcessRemovedLink(addedLinkRecord, ref storedLinks, ref linkProperty);
                        }
                    }

                    // Each removed link is put back into storedLinks by ProcessAddedLink.
                    if (oldValues is IEnumerable<GraphObject> removedLinkRecords)
                    {
                        foreach (GraphObject removedLinkRecord in removedLinkRecords)
                        {
                            this.ProcessAddedLink(removedLinkRecord, ref storedLinks, ref linkProperty);
                        }
                    }
                }
                else if (newValues is GraphObject || oldValues is GraphObject)
                {
                    // A single-valued link should have at most one stored link; more are only
                    // logged and processing goes on.
                    if (storedLinks.Count > 1)
                    {
                        this.logger.Warn($"Unexpected stored links count: {storedLinks.Count} Property: {linkProperty}");
                    }

                    if (newValues is GraphObject addedLinkRecord)
                    {
                        this.ProcessRemovedLink(addedLinkRecord, ref storedLinks, ref linkProperty);
                    }

                    if (oldValues is GraphObject removedLinkRecord)
                    {
                        this.ProcessAddedLink(removedLinkRecord, ref storedLinks, ref linkProperty);
                    }
                }
                else
                {
                    // Values that are neither graph objects nor collections of them are logged,
                    // and storedLinks is left untouched.
                    this.logger.Warn($"Unexpected link {linkProperty} value format. New value type: {newValues?.GetType()} Old value type: {oldValues?.GetType()}");
                }
            }
        }
    }

    /// <summary>
    /// Builds a new object holding only what is needed to undo the record against liveEntity;
    /// liveEntity is only read. Unlike ApplyStructuredPropsChanges, link properties are not
    /// filtered and deleted records are not special-cased. A null ignoredProps skips nothing.
    /// </summary>
    public GraphObject CreateRecordPatch(GraphObject liveEntity, GraphObject record, IEnumerable<string> ignoredProps)
    {
        GraphObject patch = new GraphObject();

        foreach (string nestedProp in record.GetModifiedProps())
        {
            if (ignoredProps != null)
            {
                if (ignoredProps.Any(item => item.Is(nestedProp)))
                {
                    continue;
                }
            }

            var removedValues = record.Get(HistoryRecordProps.MakeRemoved(nestedProp));
            var addedValues = record.Get(HistoryRecordProps.MakeAdded(nestedProp));

            if (removedValues.IsIncrementalCollection() || addedValues.IsIncrementalCollection())
            {
                this.UpdateCollectionValues(liveEntity, patch, removedValues, addedValues, nestedProp);
            }
            else if (removedValues != null)
            {
                patch.Set(nestedProp, removedValues, false);
            }
            else if (addedValues != null)
            {
                // The property is cleared in the patch, set here with the third argument true,
                // unlike the scalar restore above.
                patch.Set(nestedProp, null, true);
            }
        }

        return patch;
    }

    /// <summary>
    /// Looks up the element type, then picks a path. Without keys, items are compared by content:
    /// removed values are re-added to the source's collection, then added values are removed from
    /// the target's collection. With keys, added values are removed by key first, removed values
    /// are then put back in place of any same-key items, and a final pass removes leftovers.
    /// </summary>
    public void UpdateCollectionValues(GraphObject source, GraphObject target, object? removedValues, object? addedValues, string propertyName)
    {
        string? propertyType = this.GetStructuredPropType(source, propertyName);

        // Defaulting to empty lets the Except and Concat calls below run on null deltas.
        IEnumerable<GraphObject> delta1 = removedValues.AsGraphCollection() ?? Array.Empty<GraphObject>();
        IEnumerable<GraphObject> delta2 = addedValues.AsGraphCollection() ?? Array.Empty<GraphObject>();

        if (!this.graphComparator.HasKeys(propertyType))
        {
            // The raw removed collection is passed, not delta1, so a null input makes the helper
            // return early.
            this.AddRemovedCollectionValues(source.Get(propertyName) as IEnumerable<object>, target, removedValues.AsGraphCollection(), propertyName, propertyType);
            // When target is a fresh patch, this reads the collection just written there, falling
            // back to the source's collection if nothing was written. delta1 is passed as the
            // ignore list so items just re-added are not removed again.
            this.RemoveAddedCollectionValues(target.GetAsGraphCollection(propertyName) ?? source.GetAsGraphCollection(propertyName), target, addedValues.AsGraphCollection(), propertyName, propertyType, delta1);
        }
        else
        {
            this.RemoveAddedCollectionKeyedValues(source.GetAsGraphCollection(propertyName), target, addedValues.AsGraphCollection(), propertyName, propertyType);
            this.AddRemovedCollectionKeyedValues(target.GetAsGraphCollection(propertyName) ?? source.GetAsGraphCollection(propertyName), target, removedValues.AsGraphCollection(), propertyName, propertyType);

            // In case we are replaying twice.
            IEnumerable<GraphObject>? currentValues = target.GetAsGraphCollection(propertyName);
            // For each removed or added item, any element sharing its key is dropped, except the
            // removed items themselves. With current [R(key 1), X(key 1)] and delta1 [R], X is
            // matched and dropped, leaving [R].
            if (currentValues != null && currentValues.Any())
            {
                // If delta contains only key props we need to remove all matches.
                HashSet<GraphObject> forDeletion = new HashSet<GraphObject>();
                foreach (GraphObject item in delta1.Concat(delta2))
                {
                    // Prevent deleting element already replaced.
                    IEnumerable<GraphObject> target2 = currentValues.Except(delta1).Except(forDeletion);

                    // The search set is rebuilt for each item because forDeletion grows inside the
                    // loop, so an element already marked is not matched again.
                    IEnumerable<GraphObject>? matches = this.graphComparator.FindByKey(target2, item, propertyType);
                    if (matches != null && matches.Any())
                    {
                        forDeletion.UnionWith(matches);
                    }
                }

                if (forDeletion.Any())
                {
                    // The target is written only when something was marked for deletion.
                    target.Set(propertyName, currentValues.Except(forDeletion).ToArray(), false);
                }
            }
        }
    }

    /// <summary>
    /// Appends each removed value unless an equal item is already present, so replaying the same
    /// record twice does not duplicate items. If the current collection is null or empty, the
    /// target takes the removed values as they are. The current collection is copied, not changed.
    /// </summary>
    public void AddRemovedCollectionValues(
        IEnumerable<object>? currentCollection,
        GraphObject target,
        IEnumerable<GraphObject>? removedValues,
        string propertyName,
        string? propertyType)
    {
        if (removedValues == null || !removedValues.Any())
        {
            return;
        }

        if (currentCollection != null && currentCollection.Any())
        {
            var replayCollection = currentCollection.ToList();

            foreach (GraphObject removedValue in removedValues)
            {
                object? existingObj = this.FindCollectionItemByValue(replayCollection, removedValue, propertyType);
                if (existingObj == null)
                {
                    replayCollection.Add(removedValue);
                }
                else
                {
                    this.logger.Debug($"Collection item is already added. Name: {propertyName} Value: {existingObj}");
                }
            }

            target.Set(propertyName, replayCollection.ToArray(), false);
            return;
        }

        var removedArray = removedValues.ToArray();
        target.Set(propertyName, removedArray, false);
    }

    /// <summary>
    /// For each added value, finds an equal item that is not among ignoreValues and removes that
    /// item from the copy; values not found are logged. A null current collection leaves the target
    /// with an empty array. A non-null but empty one logs each value and also ends empty.
    /// </summary>
    public void RemoveAddedCollectionValues(
        IEnumerable<object>? currentCollection,
        GraphObject target,
        IEnumerable<GraphObject>? addedValues,
        string propertyName,
        string? propertyType,
        IEnumerable<GraphObject> ignoreValues)
    {
        if (addedValues == null || !addedValues.Any())
        {
            return;
        }

        if (currentCollection != null)
        {
            var replayCollection = currentCollection.ToList();

            foreach (GraphObject currentValue in addedValues)
            {
                object? existingObj = this.FindCollectionItemByValue(replayCollection.Except(ignoreValues), currentValue, propertyType);
                if (existingObj != null)
                {
                    replayCollection.Remove(existingObj);
                }
                else
                {
                    this.logger.Warn($"Unable to find a collection value to remove. Prop: {propertyName} Value: {currentValue}");
                }
            }

            target.Set(propertyName, replayCollection.ToArray(), false);
            return;
        }

        target.Set(propertyName, Array.Empty<GraphObject>(), false);
    }

    /// <summary>
    /// Each removed value replaces every element sharing its key and is appended at the end, so
    /// order can change. Current [A(key 1), B(key 2)] with removed [A'(key 1)] becomes [B, A'].
    /// </summary>
    public void AddRemovedCollectionKeyedValues(
        IEnumerable<GraphObject>? currentCollection,
        GraphObject target,
        IEnumerable<GraphObject>? removedValues,
        string propertyName,
        string? propertyType)
    {
        if (removedValues == null || !removedValues.Any())
        {
            return;
        }

        if (currentCollection != null && currentCollection.Any())
        {
            var replayCollection = currentCollection.ToList();

            foreach (GraphObject removedValue in removedValues)
            {
                IEnumerable<GraphObject>? existingObj = this.FindCollectionItemByKey(replayCollection, removedValue, propertyType);
                if (existingObj != null && existingObj.Any())
                {
                    if (existingObj != null && existingObj.Count() > 1)
                    {
                        this.logger.Debug($"Keyed collection has {existingObj.Count()} items. Name: {propertyName} Value: {removedValue}");
                    }

                    replayCollection = replayCollection.Except(existingObj).ToList();
                }

                replayCollection.Add(removedValue);
            }

            target.Set(propertyName, replayCollection.ToArray(), false);
            return;
        }

        var removedArray = removedValues.ToArray();
        target.Set(propertyName, removedArray, false);
    }

    /// <summary>
    /// Removes every element that shares a key with an added value, so several same-key items go at
    /// once; values with no match are logged.
    /// </summary>
    public void RemoveAddedCollectionKeyedValues(
        IEnumerable<GraphObject>? currentCollection,
        GraphObject target,
        IEnumerable<GraphObject>? addedValues,
        string propertyName,
        string? propertyType)
    {
        if (addedValues == null || !addedValues.Any())
        {
            return;
        }

        if (currentCollection != null)
        {
            var replayCollection = currentCollection.ToList();

            foreach (GraphObject currentValue in addedValues)
            {
                IEnumerable<GraphObject>? existingObj = this.FindCollectionItemByKey(replayCollection, currentValue, propertyType);
                if (existingObj != null && existingObj.Any())
                {
                    replayCollection = replayCollection.Except(existingObj).ToList();
                }
                else
                {
                    this.logger.Warn($"Unable to find a collection value to remove. Prop: {propertyName} Value: {currentValue}");
                }
            }

            target.Set(propertyName, replayCollection.ToArray(), false);
            return;
        }

        target.Set(propertyName, Array.Empty<GraphObject>(), false);
    }

    /// <summary>
    /// Returns the full name of the property's structured element type, unwrapping a collection
    /// type to its element. It returns null when the entity type or property is unknown, or when
    /// the element is not structured, such as a primitive collection.
    /// </summary>
    private string? GetStructuredPropType(GraphObject entity, string property)
    {
        // The null-forgiving operator only silences the compiler; the check below still handles a
        // null result.
        IEdmEntityType entityType = this.schema.GetEntityType(entity.GetObjectType())!;
        if (entityType == null)
        {
            return null;
        }

        var propType = this.schema.GetProperty(entityType, property)?.Type;
        if (propType == null)
        {
            return null;
        }

        if (propType.Definition.AsElementType() is not IEdmStructuredType structuredType)
        {
            return null;
        }

        return structuredType.FullTypeName();
    }

    /// <summary>
    /// Graph objects are sent to the comparator overload, judged by the first element only; OfType
    /// then drops non-graph elements from the search. All other values are compared by their
    /// serialized form, and forms that differ only in letter case count as equal. The first match
    /// is returned, or null for a null or empty collection.
    /// </summary>
    private object? FindCollectionItemByValue(IEnumerable<object>? collection, object lookupItem, string? objectType)
    {
        if (collection == null || !collection.Any())
        {
            return null;
        }

        if (lookupItem is GraphObject graphItem && collection.First() is GraphObject)
        {
            // This needs to compare recursively.
            return this.FindCollectionItemByValue(collection.OfType<GraphObject>(), graphItem, objectType);
        }

        // Using simple serialization and compare.
        string serializedItem = this.serializer.Serialize(lookupItem, false);
        object? existingObj = collection.FirstOrDefault(item => this.serializer.Serialize(item, false).Equals(serializedItem, StringComparison.OrdinalIgnoreCase));

        return existingObj;
    }

    /// <summary>
    /// Delegates to the comparator, passing true as its final argument.
    /// </summary>
    private GraphObject? FindCollectionItemByValue(IEnumerable<GraphObject>? collection, GraphObject lookupItem, string? objectType)
    {
        return this.graphComparator.FindFirstByValue(collection, lookupItem, objectType, true);
    }

    private IEnumerable<GraphObject>? FindCollectionItemByKey(
        IEnumerable<GraphObject>? collection,
        GraphObject lookupItem,
        string? objectType)
    {
        // May return several matches, and the callers remove or replace all of them.
        return this.graphComparator.FindByKey(collection, lookupItem, objectType);
    }

    /// <summary>
    /// Removes the first stored link whose original id matches; if there is none, it only logs. The
    /// ref parameters are never reassigned, so the caller's list is changed through the shared
    /// reference.
    /// </summary>
    private void ProcessRemovedLink(GraphObject removedLinkRecord, ref IList<GraphObject> storedLinks, ref string linkProperty)
    {
        string id = removedLinkRecord.GetOriginalId();
        GraphObject? entityToRemove = storedLinks.ToList().FirstOrDefault(item => item.GetOriginalId() == id);

        if (entityToRemove != null)
        {
            storedLinks.Remove(entityToRemove);
        }
        else
        {
            this.logger.Warn("Unable to find a link. Id: " + id + " Property: " + linkProperty);
        }
    }

    /// <summary>
    /// Adds the record to storedLinks unless a link with the same original id is already there, so
    /// a second replay does not add a duplicate.
    /// </summary>
    private void ProcessAddedLink(GraphObject addedLinkRecord, ref IList<GraphObject> storedLinks, ref string linkProperty)
    {
        string id = addedLinkRecord.GetOriginalId();
        GraphObject? existingLink = storedLinks.ToList().FirstOrDefault(item => item.GetOriginalId() == id);

        if (existingLink != null)
        {
            this.logger.Warn("The link is already added. Id: " + id + " Property: " + linkProperty);
        }
        else
        {
            storedLinks.Add(addedLinkRecord);
        }
    }
}
