/*
 * Compares graph objects so that two count as equal only when their keys match and the graph
 * comparator reports a content difference. Keys come from named properties, a key delegate or,
 * failing both, the "id" property. The class also serves as the comparator's filter during that
 * comparison.
 */
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Office365.Policies;

internal partial class DiffComparer<T> : IEqualityComparer<T>, IComparatorFilter where T : GraphObject
{
  private readonly IGraphComparator _graphComparator;
  private string[]? _keyNames;
  private Func<T, object>? _getKey;

  public DiffComparer(IGraphComparator graphComparator, params string[] keyNames)
  {
    _graphComparator = graphComparator;
    // A null or empty name list is stored as null, so KeyEquals falls through to the delegate
    // check and then to the "id" property.
    _keyNames = keyNames?.Length > 0 ? keyNames : null;
  }

  public DiffComparer(IGraphComparator graphComparator, Func<T, object> getKey)
  {
    _graphComparator = graphComparator;
    _getKey = getKey;
  }

  private bool KeyEquals(T x, T y)
  {
    // A null on either side never matches, so Equals returns false before any content comparison.
    if (x == null || y == null)
    {
      return false;
    }

    if (_keyNames != null)
    {
      return _keyNames.All(key =>
        x.Get(key).Equals(y.Get(key)));
    }

    if (_getKey != null)
    {
      return _getKey(x).Equals(_getKey(y));
    }

    return x.Get("id").Equals(y.Get("id"));
  }

  /// <summary>
  /// True only when the two objects share a key and differ in content, so Intersect with this
  /// comparer yields the changed objects.
  /// </summary>
  public bool Equals(T? x, T? y)
  {
    if (!KeyEquals(x!, y!))
    {
      return false;
    }

    // This instance is passed as the filter, so IsIgnoredProperty and CheckChange below shape the
    // diff.
    var diff = _graphComparator.CompareObjects(x, y, false,
      objectType: x!.GetObjectType() ?? y!.GetObjectType(),
      filter: this);

    return diff.AnyChanges;
  }

  public int GetHashCode([DisallowNull] T obj)
  {
    if (_keyNames != null)
    {
      // XOR of the key hashes, e.g. hashes 5 and 3 give 0^5^3 = 6, independent of key order.
      return _keyNames.Select(name => obj.Get(name).GetHashCode())
        .Aggregate(0, (acc, hashcode) => acc ^ hashcode);
    }

    if (_getKey != null)
    {
      return _getKey(obj).GetHashCode();
    }

    // With only the "id" fallback, every object lands in one bucket, which stays consistent with
    // KeyEquals but forces pairwise comparisons.
    return 0;
  }

  public ChangeFilterResult CheckChange(
    IEdmStructuredType objectType,
    GraphChange change,
    string path,
    bool collectionItem)
  {
    return default;
  }

  public bool IsIgnoredProperty(IEdmStructuredType objectType, string propertyName)
  {
    // Only the property named objectType is left out of the content comparison.
    return propertyName == "objectType";
  }
}
