/*
 * Compares graph objects property by property against an EDM schema and builds a
 * GraphCompareReport of changed and ignored paths; it also finds collection items by value or by
 * unique key. CompareObjects first checks that both sides resolve to one structured type, then
 * recurses through CompareGraphObjects, CompareGraphProperties and CompareValues, which applies
 * separate rules for lists, nested objects, dates, numbers and string-versus-scalar pairs.
 * Collections of graph objects are wrapped as GraphCollectionItem values by PrepareCollection and
 * matched greedily through a Matched flag, so an item pairs at most once. Per-type
 * GraphEntitySchema instances are cached in a concurrent dictionary that ResetAsync clears. When
 * no report is passed, comparison only answers equal or not, and differences below the top level
 * surface as a change on the enclosing top-level property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using static MoreLinq.Extensions.ForEachExtension;
using GraphObject = Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject;

namespace Cyverex.ServiceManager.Backup
{
  public class GraphComparator : IGraphComparator, ISchemaCache
  {
    private readonly ILog logger;
    private readonly IGraphSerializer serializer;
    /// <summary>
    /// Consulted only when no filter is supplied; a supplied filter replaces these names entirely.
    /// Matching is case-insensitive.
    /// </summary>
    private readonly HashSet<string> defaultIgnoredProps;

    private readonly ISchema schema;
    /// <summary>
    /// Wrapped in Lazy so the factory is not asked for an instance until the first entity schema is
    /// built.
    /// </summary>
    private readonly Lazy<IAnnotationLookup> annotationLookup;

    /// <summary>
    /// One GraphEntitySchema per structured type, created on demand by GetEntitySchema and dropped
    /// by ResetAsync.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<IEdmStructuredType, GraphEntitySchema>
      entitySchemas = new();

    public GraphComparator(IGraphSerializer serializer, IFactory<IAnnotationLookup> annotationLookup, ISchema schema,
      ILog logger)
    {
      this.logger = logger;
      this.schema = schema;
      this.serializer = serializer;
      // The factory captured here is the constructor parameter, not the field of the same name.
      this.annotationLookup = new Lazy<IAnnotationLookup>(() => annotationLookup.GetInstance());
      defaultIgnoredProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      {
        "builtIn",
        "snapshotDateTime",
        "persistentId"
      };
    }

    /// <summary>
    /// After clearing, each type's schema is rebuilt on its next use, so later comparisons see
    /// current annotations and properties.
    /// </summary>
    public Task ResetAsync()
    {
      entitySchemas.Clear();
      return Task.CompletedTask;
    }

    /// <summary>
    /// If the two sides resolve to different types, the report holds only an objectType change and
    /// properties are not compared. stored is the left side and incoming is the right.
    /// </summary>
    public GraphCompareReport CompareObjects(GraphObject left, GraphObject right, bool incremental,
      string objectType = null, IComparatorFilter filter = null, bool treatDefaultsAsEmpty = false)
    {
      var report = new GraphCompareReport();

      var type = CompareTypes(report, objectType, left, right);

      if (!report.AnyChanges)
      {
        Compare(report, left, right, incremental, type, filter, treatDefaultsAsEmpty);
      }

      return report;
    }

    /// <summary>
    /// Added values come back only if nothing in the collection matches them; removed values come
    /// back as the matching collection items. Example: collection [A], added [A], removed [A]: A is
    /// found and marked, so it is not added; the removed A then finds no unmatched item, so both
    /// results are empty.
    /// </summary>
    public PresenceCheckResult CheckPresence(IEnumerable<GraphObject> collection,
      IEnumerable<GraphObject> addedValues, IEnumerable<GraphObject> removedValues, string objectType = null,
      IComparatorFilter filter = null, bool treatDefaultsAsEmpty = true)
    {
      var result = new PresenceCheckResult();

      // With nothing to compare against, every added value counts as new and nothing can be
      // removed. The added values are returned as given, without filtering.
      if (collection == null || !collection.Any())
      {
        result.AddedValues = addedValues ?? Enumerable.Empty<GraphObject>();
        result.RemovedValues = Enumerable.Empty<GraphObject>();
        return result;
      }

      var type = schema.GetStructuredType(objectType);

      // The same prepared item objects serve both loops, so an item marked Matched by an added
      // value cannot also satisfy a removed value.
      var collectionPrepared = PrepareCollection(collection, type, filter).ToArray();
      var addedPrepared = PrepareCollection(addedValues, type, filter);
      var removedPrepared = PrepareCollection(removedValues, type, filter);

      // Scratch reports for the matching only; they are not part of the result.
      var collectionReport = new GraphCompareReport();
      var itemReport = new GraphCompareReport();

      GraphCollectionItem CheckValue(GraphCollectionItem testValue) => GetFirstByValue(testValue, collectionPrepared,
        collectionReport, itemReport, filter, treatDefaultsAsEmpty);

      var addedValuesResult = new List<GraphObject>();
      foreach (var added in addedPrepared)
      {
        if (CheckValue(added) == null)
        {
          addedValuesResult.Add(added.Item);
        }
      }

      var removedValuesResult = new List<GraphObject>();
      foreach (var removed in removedPrepared)
      {
        var collectionItem = CheckValue(removed);
        if (collectionItem != null)
        {
          removedValuesResult.Add(collectionItem.Item);
        }
      }

      result.AddedValues = addedValuesResult;
      result.RemovedValues = removedValuesResult;

      return result;
    }

    public GraphObject FindFirstByValue(IEnumerable<GraphObject> collection, GraphObject lookupValue,
      string objectType = null, IComparatorFilter filter = null, bool treatDefaultsAsEmpty = true)
    {
      // Returns the first unmatched item equal by value, or null. The report objects are discarded
      // afterwards.
      if (collection == null || !collection.Any() || lookupValue == null) return null;

      var type = schema.GetStructuredType(objectType);

      var collectionPrepared = PrepareCollection(collection, type, filter).ToArray();

      // The lookup value's own type wins when the schema knows it; otherwise the requested
      // objectType is used.
      var lookupType = schema.GetStructuredType(lookupValue.GetObjectType()) ?? type;

      var lookupItem = CreateCollectionItem(lookupType, lookupValue, filter);

      var result = GetFirstByValue(lookupItem, collectionPrepared, new GraphCompareReport(), new GraphCompareReport(),
        filter, treatDefaultsAsEmpty);

      return result?.Item;
    }

    public IEnumerable<GraphObject> FindByKey(IEnumerable<GraphObject> collection, GraphObject lookupValue,
      string objectType = null)
    {
      // Returns every item whose unique key equals the lookup's key, not just the first.
      if (collection == null || !collection.Any())
        return Enumerable.Empty<GraphObject>();

      var objectStructuredType = schema.GetStructuredType(objectType);

      var type = schema.GetStructuredType(lookupValue.GetObjectType()) ?? objectStructuredType;

      // A type without keys cannot be matched by key, so the result is empty.
      if (!GetEntitySchema(type).HasKeys)
      {
        return Enumerable.Empty<GraphObject>();
      }

      var lookupItem = CreateCollectionItem(type, lookupValue, null);
      // An empty key would match other keyless items, so it yields nothing instead.
      if (lookupItem.UniqueKey.IsEmpty())
      {
        return Enumerable.Empty<GraphObject>();
      }

      // The collection is prepared with the requested type; PrepareCollection may still assign
      // items a more specific type of their own.
      var collectionPrepared = PrepareCollection(collection, objectStructuredType, null);

      return collectionPrepared.Where(a => a.UniqueKey == lookupItem.UniqueKey).Select(a => a.Item).ToArray();
    }

    /// <summary>
    /// A null schema result falls back to false.
    /// </summary>
    public bool HasKeys(string objectType) => GetEntitySchema(schema.GetStructuredType(objectType))?.HasKeys ?? false;

    private GraphCollectionItem GetFirstByValue(GraphCollectionItem testValue,
      IEnumerable<GraphCollectionItem> collectionPrepared, GraphCompareReport collectionReport,
      GraphCompareReport itemReport, IComparatorFilter filter = null, bool treatDefaultsAsEmpty = true)
    {
      // Skips items already marked Matched and marks the winner, so repeated calls over the same
      // prepared collection return each item at most once. A null property path makes every
      // difference count as top-level inside itemReport, which CompareGraphProperties then treats
      // as a mismatch.
      var result = collectionPrepared.FirstOrDefault(r => !r.Matched &&
                                                          CompareCollectionItems(testValue, r, collectionReport,
                                                            itemReport, filter, null, treatDefaultsAsEmpty));
      if (result != null) result.Matched = true;

      return result;
    }

    /// <summary>
    /// Both known and equal gives that type; both known and different records an objectType change
    /// and returns null. Otherwise the explicit objectType is used, then whichever side the schema
    /// knew, e.g. left unknown, right known and no objectType gives the right type.
    /// </summary>
    private IEdmStructuredType CompareTypes(GraphCompareReport report, string objectType, GraphObject left,
      GraphObject right)
    {
      var leftType = left.GetObjectType();
      var rightType = right.GetObjectType();

      var leftStructuredType = schema.GetStructuredType(leftType);
      var rightStructuredType = schema.GetStructuredType(rightType);

      if (leftStructuredType != null && rightStructuredType != null)
      {
        if (leftStructuredType == rightStructuredType)
        {
          return leftStructuredType;
        }

        report.AddChange(new GraphChange {Property = "objectType", OldValues = leftType, NewValues = rightType});

        return null;
      }

      return schema.GetStructuredType(objectType) ?? leftStructuredType ?? rightStructuredType;
    }

    private void Compare(GraphCompareReport report, GraphObject stored, GraphObject incoming, bool incremental,
      IEdmStructuredType type, IComparatorFilter filter, bool treatDefaultsAsEmpty)
    {
      CompareGraphObjects(stored, incoming, incremental, type, report, null, filter, treatDefaultsAsEmpty);
    }

    private bool IsIgnored(IEdmStructuredType type, string property, IComparatorFilter filter)
    {
      if (filter == null)
      {
        return defaultIgnoredProps.Contains(property);
      }

      return filter.IsIgnoredProperty(type, property);
    }

    private bool CompareGraphObjects(GraphObject stored, GraphObject incoming, bool incremental,
      IEdmStructuredType objectType, GraphCompareReport report, string path, IComparatorFilter filter,
      bool treatDefaultsAsEmpty)
    {
      // Property names are collected case-insensitively, and UnionWith uses the same comparer.
      var propNames = incoming.Properties.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
      // Incremental mode compares only properties present on incoming; full mode also takes
      // stored-only properties so removals are seen.
      if (!incremental)
        propNames.UnionWith(stored.Properties.Keys);
      // Names that are ignored, or for which the schema returns no property, are dropped.
      var graphProperties = GetGraphProperties(propNames, GetEntitySchema(objectType), filter);

      return CompareGraphProperties(stored, incoming, incremental, objectType, report, path, filter,
        treatDefaultsAsEmpty, graphProperties);
    }

    private IEnumerable<GraphProperty> GetGraphProperties(IEnumerable<string> propertyNames,
      GraphEntitySchema entitySchema,
      IComparatorFilter filter = null)
    {
      return propertyNames.Select(a => GetGraphProperty(a, entitySchema, filter)).Where(a => a != null).ToArray();
    }

    private GraphProperty GetGraphProperty(string propertyName, GraphEntitySchema entitySchema,
      IComparatorFilter filter = null)
    {
      return IsIgnored(entitySchema.Type, propertyName, filter) ? null : entitySchema.GetProperty(propertyName);
    }

    private bool CompareGraphProperties(GraphObject stored, GraphObject incoming, bool incremental,
      IEdmStructuredType objectType, GraphCompareReport report, string path, IComparatorFilter filter,
      bool treatDefaultsAsEmpty, IEnumerable<GraphProperty> properties)
    {
      // Change count before the loop; the method reports equality only if it added no changes.
      // Ignored entries do not count.
      var orgAllowed = report?.CollectedChanges.Count() ?? 0;
      foreach (var property in properties)
      {
        var storedValue = stored.Get(property.Name);
        var incomingValue = incoming.Get(property.Name);

        // Empty means null, empty array, all-null graph object, or with treatDefaultsAsEmpty an
        // empty string or false.
        var storedEmpty = IsEmptyValue(storedValue, property, treatDefaultsAsEmpty, out var storedIsDefault);
        var incomingEmpty = IsEmptyValue(incomingValue, property, treatDefaultsAsEmpty, out var incomingIsDefault);

        // Two empty values are equal. Example: stored false and incoming null with
        // treatDefaultsAsEmpty: stored was default-checked and incoming was not, so the path is
        // recorded as ignored.
        if (storedEmpty && incomingEmpty)
        {
          // ignore change if default vs null
          if (report is not null && storedIsDefault && !incomingIsDefault)
          {
            report.AddIgnored(BuildPath(path, property.Name));
          }

          continue;
        }

        // One side empty and the other not is a change of the raw values. If ReportChange returns
        // false (no report, or a nested path) comparison stops and the enclosing property is
        // treated as changed.
        if (storedEmpty != incomingEmpty)
        {
          if (ReportChange(report, objectType, CreateChange(property.Name, incomingValue, storedValue), path, filter))
          {
            continue;
          }

          return false;
        }

        var propertyType = property.ElementType;

        // CompareValues returns null when equal or when the difference was recorded as ignored.
        var change = CompareValues(storedValue, incomingValue, property.Name, incremental, propertyType, report, path,
          filter, treatDefaultsAsEmpty);
        if (change != null && !ReportChange(report, objectType, change, path, filter))
        {
          return false;
        }
      }

      // With no report any change already returned false, so reaching here means equal.
      return report == null || report.CollectedChanges.Count() == orgAllowed;
    }

    /// <summary>
    /// The order of checks matters: lists first, then nested objects, dates, same CLR type, and
    /// finally a few tolerated type mismatches.
    /// </summary>
    private GraphChange CompareValues(object stored, object incoming, string propName, bool incremental,
      IEdmStructuredType propertyType,
      GraphCompareReport report, string path, IComparatorFilter filter, bool treatDefaultsAsEmpty)
    {
      var storedType = stored?.GetType();
      var actualType = incoming?.GetType();

      if (stored is IList && incoming is IList)
      {
        return CompareArrays(stored as IList, incoming as IList, propName, incremental, propertyType,
          report, path, filter, treatDefaultsAsEmpty);
      }

      if (stored is GraphObject storedObject && incoming is GraphObject intActualObject)
      {
        // The stored object's own type replaces the declared property type when the schema knows
        // it.
        var type = storedObject.GetObjectType();
        if (type is not null)
        {
          propertyType = schema.GetStructuredType(type) ?? propertyType;
        }

        // Recurses with an extended path, so nested differences are not added individually; a
        // mismatch becomes one change on this property carrying the whole objects.
        if (!CompareGraphObjects(storedObject, intActualObject, incremental, propertyType, report,
              BuildPath(path, propName), filter, treatDefaultsAsEmpty))
        {
          return CreateChange(propName, incoming, stored);
        }

        return null;
      }

      // Either side being a date is enough; a non-date value counts as zero ticks.
      if (IsDateTimeType(storedType) || IsDateTimeType(actualType))
      {
        if (!CompareDateTime(propName, incoming, stored))
        {
          return CreateChange(propName, incoming, stored);
        }

        return null;
      }

      // Also covers two nulls, which can reach here from array elements, because both types are
      // null and Equals(null, null) is true.
      if (storedType == actualType)
      {
        if (Equals(stored, incoming))
        {
          return null;
        }

        return CreateChange(propName, incoming, stored);
      }

      // A string stored where a graph object now arrives is logged and marked ignored rather than
      // reported.
      if (storedType == typeof(string) && actualType == typeof(GraphObject))
      {
        if (report != null)
        {
          report.AddIgnored(BuildPath(path, propName));
        }

        logger.Warn($"Incorrectly saved graph {propName} Value: {stored}");
        return null;
      }

      // Mixed long and int are compared numerically, so 5L and 5 are equal.
      if (stored is long castedL && incoming is int castedI)
      {
        if (castedL != castedI)
        {
          return CreateChange(propName, incoming, stored);
        }

        return null;
      }

      if (stored is int castedII && incoming is long castedIL)
      {
        if (castedII != castedIL)
        {
          return CreateChange(propName, incoming, stored);
        }

        return null;
      }

      // A stored string is compared with the scalar's ToString() through the Is extension, e.g.
      // "True" against true, which prints as "True".
      if (stored is string castedS &&
          (incoming is Enum ||
           incoming is bool ||
           incoming is int ||
           incoming is long ||
           incoming is uint ||
           incoming is ulong)
         )
      {
        if (!castedS.Is(incoming.ToString()))
        {
          return CreateChange(propName, incoming, stored);
        }

        return null;
      }

      // Any other type pair is logged and ignored, never reported as a change.
      logger.Warn($"Different types: {storedType} {actualType} {propName}");

      if (report != null)
      {
        report.AddIgnored(BuildPath(path, propName));
      }

      return null;
    }

    private bool CompareDateTime(string propName, object left, object right)
    {
      // DateTimeOffset is converted to UTC ticks, DateTime uses its raw Ticks whatever its Kind,
      // and anything else gives 0.
      long GetTicks(object value)
      {
        return value is DateTimeOffset dateTimeOffset
          ? dateTimeOffset.UtcDateTime.Ticks
          : value is DateTime dateTime
            ? dateTime.Ticks
            : default;
      }

      var ticksDiff = Math.Abs(GetTicks(left) - GetTicks(right));

      if (ticksDiff == 0)
      {
        return true;
      }

      // One millisecond is 10,000 ticks, so differences up to 30,000 ticks (3 ms) still count as
      // equal. Example: 25,000 ticks is logged at Info and accepted; 40,000 ticks is a change.
      if (ticksDiff <= TimeSpan.FromMilliseconds(1).Ticks)
      {
        logger.Debug($"Small time diff {ticksDiff} Property: {propName}");
        return true;
      }

      if (ticksDiff <= TimeSpan.FromMilliseconds(3).Ticks)
      {
        logger.Info($"Bigger time diff {ticksDiff} Property: {propName}");
        return true;
      }

      return false;
    }

    private static bool IsDateTimeType(Type valueType) =>
      valueType == typeof(DateTime) || valueType == typeof(DateTimeOffset);

    /// <summary>
    /// Joins with '/', e.g. path "a" and name "b" give "a/b"; a null path gives the name alone.
    /// </summary>
    private static string BuildPath(string path, string propName) => path != null ? string.Join('/', path, propName) : propName;

    /// <summary>
    /// True means the change is handled and the caller may go on; false makes
    /// CompareGraphProperties return a mismatch.
    /// </summary>
    private bool ReportChange(GraphCompareReport report, IEdmStructuredType objectType, GraphChange change,
      string path, IComparatorFilter filter)
    {
      if (report == null)
      {
        // Without a report nothing can be recorded, so any change is a mismatch.
        return false;
      }

      var result = ChangeFilterResult.Accepted;
      if (filter != null)
      {
        // The filter is also told whether the change concerns a collection item.
        result = filter.CheckChange(objectType, change, path, change.CollectionItem);
      }

      // IgnoredSilent suppresses this change without recording it, and comparison goes on with the next
      // property.
      if (result == ChangeFilterResult.IgnoredSilent)
      {
        return true;
      }

      if (result == ChangeFilterResult.Ignored)
      {
        report.AddIgnored(BuildPath(path, change.Property));
        return true;
      }

      // Only top-level properties go into the report directly. For nested paths this returns
      // false, so CompareGraphProperties ends and the enclosing property is reported as changed.
      // IgnoredSilent and Ignored still return true at any depth.
      if (path == null)
      {
        report.AddChange(change);
        return true;
      }

      return false;
    }

    private GraphChange CreateChange(string propName, object incoming, object stored, bool collectionItem = false)
    {
      // Argument order is incoming then stored, mapped to NewValues and OldValues.
      return new GraphChange {Property = propName, NewValues = incoming, OldValues = stored, CollectionItem = collectionItem};
    }

    private GraphChange CompareArrays(IList stored, IList incoming, string propName, bool incremental,
      IEdmStructuredType propertyType,
      GraphCompareReport report, string path,
      IComparatorFilter filter, bool treatDefaultsAsEmpty)
    {
      // Non-incremental lists need equal counts and then an order-insensitive match where each
      // stored index is used once. Example: stored [1,2,2] and incoming [2,1,2] pair as 0→1, 1→0,
      // 2→2 and are equal, with a debug note about order.
      if (!stored.IsIncrementalCollection() && !incoming.IsIncrementalCollection())
      {
        if (stored.Count != incoming.Count)
        {
          return CreateChange(propName, incoming, stored);
        }

        if (stored is byte[] scalarStored)
        {
          // If incoming is not a byte array, the cast yields null and CompareByteArrays reports a
          // change.
          return CompareByteArrays(scalarStored, incoming as byte[], propName);
        }

        var used = new HashSet<int>();
        for (var i = 0; i < incoming.Count; i++)
        {
          var found = false;
          for (var j = 0; j < stored.Count; j++)
          {
            if (!used.Contains(j))
            {
              // No report is passed, so each element comparison only answers equal or not.
              found = CompareValues(stored[j], incoming[i], null, incremental, propertyType, null, path, filter,
                treatDefaultsAsEmpty) == null;

              if (found)
              {
                if (j != i)
                {
                  logger.Debug(propName + " array order changed or contains diplicates");
                }

                used.Add(j);
                break;
              }
            }
          }

          if (!found)
          {
            return CreateChange(propName, incoming, stored);
          }
        }

        return null;
      }

      // Incremental lists of graph objects use item matching when both sides are non-empty;
      // otherwise items are compared as a multiset of serialized forms.
      var storedComplex = stored.AsGraphCollection()?.ToArray();
      var actualComplex = incoming.AsGraphCollection()?.ToArray();

      if (storedComplex != null && storedComplex.Any() && actualComplex != null && actualComplex.Any())
      {
        return CompareGraphCollections(storedComplex, actualComplex, propName, incremental, propertyType,
          report, path, filter, treatDefaultsAsEmpty);
      }

      // Maps each serialized form to its first stored instance and its number of occurrences. Null
      // items are skipped on both sides.
      var storedKeys = new Dictionary<string, Tuple<object, int>>();

      for (var i = 0; i < stored.Count; i++)
      {
        var item = stored[i];
        if (item != null)
        {
          var itemKey = serializer.Serialize(item);
          if (storedKeys.TryGetValue(itemKey, out var previousValue))
          {
            storedKeys[itemKey] = new Tuple<object, int>(previousValue.Item1, previousValue.Item2 + 1);
          }
          else
          {
            storedKeys[itemKey] = new Tuple<object, int>(item, 1);
          }
        }
      }


      var actualRemainingList = new List<object>();

      // Each incoming item uses up one stored occurrence; items without one are kept. Example:
      // stored [a,a,b] and incoming [a,c] leave {a:1, b:1} and [c], giving NewValues [c] and
      // OldValues [a,b].
      for (var i = 0; i < incoming.Count; i++)
      {
        var item = incoming[i];
        if (item == null) continue;

        var itemKey = serializer.Serialize(item);
        if (!storedKeys.TryGetValue(itemKey, out var storedItem))
        {
          actualRemainingList.Add(item);
        }
        else
        {
          if (storedItem.Item2 == 1)
          {
            storedKeys.Remove(itemKey);
          }
          else
          {
            storedKeys[itemKey] = new Tuple<object, int>(storedItem.Item1, storedItem.Item2 - 1);
          }
        }
      }

      return storedKeys.Any() || actualRemainingList.Any()
        ? CreateChange(propName, actualRemainingList.Any() ? actualRemainingList.ToArray() : null,
          storedKeys.Any() ? storedKeys.Values.Select(item => item.Item1).ToArray() : null)
        : null;
    }

    private GraphChange CompareByteArrays(byte[] storedArray, byte[] incommingArray, string propName)
    {
      if (storedArray == incommingArray) return null;
      if (storedArray == null || incommingArray == null) return CreateChange(propName, incommingArray, storedArray);
      if (storedArray.Length != incommingArray.Length) return CreateChange(propName, incommingArray, storedArray);
      for (var i = 0; i < storedArray.Length; i++)
      {
        if (incommingArray[i] != storedArray[i])
        {
          return CreateChange(propName, incommingArray, storedArray);
        }
      }

      return null;
    }

    private GraphChange CompareGraphCollections(IEnumerable<GraphObject> stored, IEnumerable<GraphObject> incoming,
      string propName, bool incremental, IEdmStructuredType propType,
      GraphCompareReport report, string path, IComparatorFilter filter, bool treatDefaultsAsEmpty)
    {
      // Used as the path for item comparisons, so differences inside items do not go into the
      // caller's report as separate changes.
      var propPath = BuildPath(path, propName);

      var itemReport = new GraphCompareReport();

      var actual = PrepareCollection(incoming, propType, filter);
      var storedPrepared = PrepareCollection(stored, propType, filter);

      var priorityReport = new GraphCompareReport();
      // Two independent greedy passes: the first marks incoming items matched while walking stored
      // items, the second marks stored items while walking incoming ones. Example: stored [A] and
      // incoming [A, A2], both equal to A: the first pass finds nothing missing, but in the second
      // A2 finds no unmatched stored item, so a change results.
      var added = FindDifferences(storedPrepared, actual, priorityReport);
      var removed = FindDifferences(actual, storedPrepared, priorityReport);

      var anyCollectionMismatch = added.Any() || removed.Any();
      // Ignored paths from item matching reach the caller's report only when the collections fully
      // match.
      if (!anyCollectionMismatch && priorityReport.Ignored.Any())
      {
        // All with a lambda that always returns true serves only to visit every entry.
        priorityReport.Ignored.All(i =>
        {
          report.AddIgnored(i);
          return true;
        });
      }

      if (anyCollectionMismatch)
      {
        // Whatever the variable names, NewValues gets incoming items with no stored match and
        // OldValues gets stored items with no incoming match.
        return CreateChange(propName, removed.Any() ? removed.Select(a => a.Item).ToArray() : null,
          added.Any() ? added.Select(a => a.Item).ToArray() : null, true);
      }

      return null;

      List<GraphCollectionItem> FindDifferences(IEnumerable<GraphCollectionItem> left,
        IEnumerable<GraphCollectionItem> right,
        GraphCompareReport collectionReport)
      {
        var result = new List<GraphCollectionItem>();
        foreach (var leftItem in left)
        {
          var match = right.FirstOrDefault(r =>
            !r.Matched && CompareCollectionItems(leftItem, r, collectionReport, itemReport, filter, propPath,
              treatDefaultsAsEmpty));
          if (match != null)
          {
            match.Matched = true;
          }
          else
          {
            result.Add(leftItem);
          }
        }

        return result;
      }
    }

    /// <summary>
    /// Groups items by their object type string and picks one structured type per group; items
    /// without a type string use the collection type.
    /// </summary>
    private IEnumerable<GraphCollectionItem> PrepareCollection(IEnumerable<GraphObject> collection,
      IEdmStructuredType collectionType, IComparatorFilter filter)
    {
      if (collection == null || !collection.Any()) return Enumerable.Empty<GraphCollectionItem>();

      var preparedCollection = new List<GraphCollectionItem>(collection.Count());

      var groupedByType = collection.GroupBy(a => a.GetObjectType() ?? string.Empty);
      foreach (var group in groupedByType)
      {
        var itemType = collectionType;
        if (!string.IsNullOrEmpty(group.Key))
        {
          var mappedType = schema.GetStructuredType(group.Key);
          if (mappedType != null)
          {
            // if no desired type is given and the actual type is an entity
            // or actual type is not inherited from the desired type
            // fallback to desired type
            if (collectionType == null && mappedType is IEdmEntityType ||
                collectionType != null && !mappedType.IsOrInheritsFrom(collectionType))
            {
              mappedType = null;
            }
          }

          itemType = mappedType ?? collectionType;
        }

        preparedCollection.AddRange(
          group.Select(a => CreateCollectionItem(itemType, a, filter)));
      }

      return preparedCollection;
    }

    /// <summary>
    /// Items of different resolved types never match. If either side has a hash, both must have one
    /// and the hashes must be equal, which rejects most pairs before any property is compared.
    /// </summary>
    private bool CompareCollectionItems(GraphCollectionItem stored, GraphCollectionItem incoming,
      GraphCompareReport collectionReport, GraphCompareReport itemReport, IComparatorFilter filter, string propPath,
      bool treatDefaultsAsEmpty)
    {
      if (stored.Type != incoming.Type) return false;

      if (stored.Hash.HasValue || incoming.Hash.HasValue)
      {
        if (!stored.Hash.HasValue || !incoming.Hash.HasValue) return false;
        if (stored.Hash != incoming.Hash) return false;
      }

      // itemReport is shared scratch space across calls, so it must be cleared before each
      // comparison.
      itemReport.Clear();
      // Uses the union of both items' filtered properties and compares in full (non-incremental)
      // mode.
      var properties = stored.Properties.Concat(incoming.Properties).Distinct();
      var result = CompareGraphProperties(stored.Item, incoming.Item, false, stored.Type, itemReport, propPath,
        filter, treatDefaultsAsEmpty, properties);
      // Ignored paths are forwarded only from successful matches.
      if (result && itemReport.Ignored.Any())
      {
        itemReport.Ignored.ForEach(i =>
        {
          collectionReport.AddIgnored(i);
        });
      }
      else if (!result && stored.Hash.HasValue && incoming.Hash.HasValue &&
               stored.Hash.Value == incoming.Hash.Value && logger.IsDebugEnabled)
      {
        logger.Debug($"Comparator: same hash for diff values {stored} - {incoming}");
      }

      return result;
    }


    private GraphEntitySchema GetEntitySchema(IEdmStructuredType type)
    {
      // A null type gets the shared empty schema instead of a cache entry.
      if (type == null) return GraphEntitySchema.Empty;
      // GetOrAdd may run the factory more than once under concurrent use, but one instance is kept
      // per type.
      return entitySchemas.GetOrAdd(type, _ => new GraphEntitySchema(type, annotationLookup.Value, schema.GetPropertiesLookup(type)));
    }

    private GraphCollectionItem CreateCollectionItem(IEdmStructuredType itemType, GraphObject item,
      IComparatorFilter filter)
    {
      var schema = GetEntitySchema(itemType);

      return CreateCollectionItem(schema, itemType, item, filter);
    }

    private GraphCollectionItem CreateCollectionItem(GraphEntitySchema entitySchema, IEdmStructuredType itemType,
      GraphObject item, IComparatorFilter filter)
    {
      // Properties come from the item's own keys, filtered the same way as in top-level
      // comparison.
      var properties = GetGraphProperties(item.Properties.Keys, entitySchema, filter);

      // Hash and unique key are computed once here so repeated matching does not recompute them.
      return new GraphCollectionItem
      {
        Type = itemType,
        Item = item,
        Properties = properties,
        Hash = entitySchema.GetEntityHash(item),
        UniqueKey = entitySchema.GetEntityUniqueKey(item)
      };
    }

    private static bool IsEmptyValue(object value, GraphProperty property, bool treatDefaultsAsEmpty,
      out bool defaultValueChecked)
    {
      // Stays false unless the default-value check below runs.
      defaultValueChecked = false;
      if (value == null)
      {
        return true;
      }

      if (value is Array array)
      {
        return array.Length == 0;
      }

      if (value is GraphObject complexValue)
      {
        return IsEmptyGraph(complexValue);
      }

      // A non-null scalar with no declared type is never empty.
      if (!property.HasType)
      {
        return false;
      }

      if (treatDefaultsAsEmpty)
      {
        // Only primitive properties have defaults; here only an empty string and false count, so 0
        // for a number is not empty.
        if (property.IsPrimitive)
        {
          var propertyType = property.TypeRef.Definition.ToClrType();
          if (propertyType is null)
          {
            // A primitive with no CLR mapping is treated as non-empty.
            return false;
          }

          bool IsDefaultValue()
          {
            if (propertyType == typeof(string))
            {
              return string.IsNullOrEmpty(value as string);
            }

            // A bool property holding a non-bool value is not a default.
            if (propertyType == typeof(bool) && value is bool boolValue)
            {
              return !boolValue;
            }

            return false;
          }

          // Set even when the value is not a default, e.g. "abc" gives checked true and empty
          // false.
          defaultValueChecked = true;
          return IsDefaultValue();
        }
      }

      return false;
    }

    /// <summary>
    /// A graph object is empty when every property value is null, including when it has no
    /// properties at all.
    /// </summary>
    private static bool IsEmptyGraph(GraphObject complexValue)
    {
      foreach (var item in complexValue)
      {
        if (item.Value is not null)
        {
          return false;
        }
      }

      return true;
    }
  }
}
