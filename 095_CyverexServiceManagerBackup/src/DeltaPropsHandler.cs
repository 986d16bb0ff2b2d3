/*
 * Folds collection delta properties on a written entity (added and removed lists kept under
 * suffixed names) back into the full collection, using the previous stored state as the base.
 * PreCheckAsync finds the delta properties, groups them by base property name and, using the
 * schema, sends structured-type collections to ProcessComplexValues and all others to
 * ProcessGenericValues. Both paths strip the delta properties from the entity, keep only additions
 * and removals not already present in the previous state, record those as a collection-item
 * GraphChange, and store the merged collection under the base name.
 */
namespace Cyverex.ServiceManager.Backup;

using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;

using Microsoft.OData.Edm;

using System.Collections;

public class DeltaPropsHandler : ILastStateHandler
{
    private readonly ILog logger;
    private readonly ISchema schema;
    /// <summary>
    /// Used both for the bulk presence check on structured collections and for element-by-element
    /// comparison of graph objects in CompareValues.
    /// </summary>
    private readonly IBackupGraphComparator graphComparator;

    public DeltaPropsHandler(
        ILog logger,
        IBackupGraphComparator graphComparator,
        ISchema schema)
    {
        this.logger = logger;
        this.schema = schema;
        this.graphComparator = graphComparator;
    }

    /// <summary>
    /// Runs synchronously and mutates result in place; the returned task is always already
    /// completed.
    /// </summary>
    public Task PreCheckAsync(LastStateWriteResult result, EntitySetState entitySetState)
    {
        var deltaProps = result.Entity.GetPropertyNames()
            .Where(a => Constants.PropName.IsCollectionDelta(a)).ToArray();

        if (!deltaProps.Any())
        {
            return Task.CompletedTask;
        }

        // Falls back to the entity set's type when the write result carries no specific object
        // type.
        var entityType = schema.GetStructuredType(result.ObjectType ?? entitySetState.Type);
        // Grouping by base name means the added and removed delta properties of one collection are
        // merged in a single pass.
        var deltaGroups = deltaProps.GroupBy(a => Constants.PropName.RemoveCollectionPostfix(a));

        foreach (var group in deltaGroups)
        {
            var propName = group.Key;
            var property = schema.GetProperty(entityType, propName);
            // If the schema has no such property, propType is null, which is not a structured
            // type, so the property takes the generic path.
            var propType = property?.Type?.Definition?.AsElementType();
            if (propType is IEdmStructuredType)
            {
                ProcessComplexValues(group.Key, propType, result);
            }
            else
            {
                ProcessGenericValues(group.Key, propType, result);
            }
        }

        return Task.CompletedTask;
    }


    private void ProcessComplexValues(
        string propName,
        IEdmType? propType,
        LastStateWriteResult result)
    {
        IEnumerable<GraphObject> GetDeltaCollectionValue(string name)
        {
            var collection = result.Entity.GetAsGraphCollection(name);
            // The delta property is removed as soon as it is read, so after the merge only the
            // base property remains on the entity.
            result.Entity.Remove(name);
            return collection ?? Enumerable.Empty<GraphObject>();
        }

        // The previous state is the base; a missing previous value starts from an empty list, so
        // every confirmed addition becomes the whole collection.
        var values = result.Previous?.GetAsGraphCollection(propName)?.ToList();
        if (values == null)
        {
            values = new List<GraphObject>();
        }

        var added = GetDeltaCollectionValue(Constants.PropName.MakeCollectionAdded(propName));
        var removed = GetDeltaCollectionValue(Constants.PropName.MakeCollectionRemoved(propName));

        // API no longer reports any modified properties.
        // Try to compare with previous state values to see if deltas were actually committed.
        var presenceResult = this.graphComparator.CheckPresence(values, added, removed, propType?.FullTypeName());

        var graphItemChange = new GraphChange
        {
            CollectionItem = true,
            Property = propName
        };

        if (presenceResult.RemovedValues?.Any() == true)
        {
            var removedValues = presenceResult.RemovedValues.ToArray();
            // Matching here uses Contains, so it relies on GraphObject's own equality rather than
            // the comparator.
            values.RemoveAll(a => removedValues.Contains(a));
            graphItemChange.OldValues = removedValues;
        }

        if (presenceResult.AddedValues?.Any() == true)
        {
            var addedValues = presenceResult.AddedValues.ToArray();
            values.AddRange(addedValues);
            graphItemChange.NewValues = addedValues;
        }

        if (graphItemChange.IsValid)
        {
            result.AddChange(graphItemChange);
        }

        // Written even when nothing changed, so the entity always carries the full merged
        // collection in place of the deltas.
        result.Entity.Set(propName, values?.ToArray());
    }

    private void ProcessGenericValues(
        string propName,
        IEdmType? propType,
        LastStateWriteResult result)
    {
        List<object?>? GetCollectionValue(object? value)
        {
            // Values that are not an IList become null; OfType also drops null elements from the
            // list.
            return (value is not IList obj) ? null : obj.OfType<object>().ToList();
        }

        List<object?>? GetDeltaCollectionValue(string name)
        {
            var value = result.Entity.Get(name);
            result.Entity.Remove(name);
            return GetCollectionValue(value);
        }

        var values = GetCollectionValue(result.Previous?.Get(propName));

        // API no longer reports any modified properties.
        // Try to compare with previous state values to see if deltas were actually committed.

        var addedValues = GetDeltaCollectionValue(Constants.PropName.MakeCollectionAdded(propName));
        var confirmedNewValues = new List<object?>();
        if (addedValues != null && addedValues.Any())
        {
            values = ProcessAddedGenericValues(values, addedValues, confirmedNewValues, propType?.FullTypeName()!);
        }

        var removedValues = GetDeltaCollectionValue(Constants.PropName.MakeCollectionRemoved(propName));
        var confirmedOldValues = new List<object?>();
        if (removedValues != null && removedValues.Any())
        {
            values = ProcessRemovedGenericValues(values, removedValues, confirmedOldValues, propType?.FullTypeName()!);
        }

        var graphItemChange = new GraphChange
        {
            CollectionItem = true,
            Property = propName
        };

        if (confirmedNewValues != null && confirmedNewValues.Any())
        {
            graphItemChange.NewValues = confirmedNewValues.ToArray();
        }
        if (confirmedOldValues != null && confirmedOldValues.Any())
        {
            graphItemChange.OldValues = confirmedOldValues.ToArray();
        }

        if (graphItemChange.IsValid)
        {
            result.AddChange(graphItemChange);
        }

        // May set null when there was no list in the previous state and no additions, since the
        // removal path then returns null.
        result.Entity.Set(propName, values?.ToArray());
    }

    private List<object?>? ProcessAddedGenericValues(
        List<object?>? allValues,
        List<object?> addedValues,
        List<object?> confirmedNewValues,
        string valueType)
    {
        // Without a previous collection there is nothing to compare against, so every added value
        // counts as new and the added list itself becomes the collection.
        if (allValues == null || !allValues.Any())
        {
            // All committed already
            confirmedNewValues.AddRange(addedValues);
            return addedValues;
        }

        // Check each to see if not already committed
        foreach (var logged in addedValues)
        {
            // Example: allValues [a, b] and added [b, c] give confirmed [c] and allValues [a, b,
            // c]; a duplicate in added is confirmed once because the first copy is appended before
            // the second is searched.
            var index = FindValueIndex(allValues, logged, valueType);
            if (index == -1)
            {
                // Value not yet committed
                confirmedNewValues.Add(logged);
                allValues.Add(logged);
            }
        }

        return allValues;
    }

    private List<object?>? ProcessRemovedGenericValues(
        List<object?>? allValues,
        List<object?> removedValues,
        List<object?> confirmedOldValues,
        string valueType)
    {
        // Nothing stored means nothing to remove, so no old values are reported and the collection
        // is returned as null.
        if (allValues == null || !allValues.Any())
        {
            // All committed already
            confirmedOldValues.Clear();
            return null;
        }

        // Check each to see if not already committed
        foreach (var logged in removedValues)
        {
            // Example: allValues [a, b, c] and removed [b, x] give confirmed [b] and allValues [a,
            // c]; each logged value removes only its first match.
            var index = FindValueIndex(allValues, logged, valueType);
            if (index != -1)
            {
                // Value not yet committed
                confirmedOldValues.Add(allValues[index]);
                allValues.RemoveAt(index);
            }
        }

        return allValues;
    }

    private int FindValueIndex(List<object?> collection, object? value, string objectType)
    {
        // Linear scan returning the first index whose element CompareValues accepts, or -1.
        for (int index = 0; index < collection.Count; index++)
        {
            if (CompareValues(value, collection[index], objectType))
            {
                return index;
            }
        }

        return -1;
    }

    private bool CompareValues(object? live, object? stored, string objectType)
    {
        // Check reference
        if (live == stored)
        {
            return true;
        }

        // Check null mismatch
        if (live == null || stored == null)
        {
            return live == stored;
        }

        // Check graph objects
        if ((live is GraphObject graphObj) && (stored is GraphObject storedGraphObj))
        {
            // Two graph objects count as equal when the comparator collects no changes between
            // them, using the collection's element type name.
            var comparison = this.graphComparator.Compare(graphObj, storedGraphObj, false, objectType: objectType);
            return !comparison.CollectedChanges.Any();
        }

        // Check CLR types
        if (live.GetType() != stored.GetType())
        {
            return false;
        }

        // Compare byte arrays
        if ((live is byte[] liveArray) && (stored is byte[] storedArray))
        {
            // Arrays are compared by content because Equals on arrays only checks reference.
            return liveArray.SequenceEqual(storedArray);
        }

        // Check generic
        return live.Equals(stored);
    }
}
