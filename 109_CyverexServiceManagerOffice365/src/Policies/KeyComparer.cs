/*
 * Matches graph objects by key alone: through the key delegate when one is supplied, otherwise by
 * every named property, with "id" as the default name.
 */
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Policies;

internal class KeyComparer<T> : IEqualityComparer<T> where T : GraphObject
{
  private readonly Func<T, object>? _getKey;
  private string[] _keyNames = ["id"];

  public KeyComparer(params string[] keyNames)
  {
    // An empty name list keeps the "id" default.
    if (keyNames.Length > 0)
      _keyNames = keyNames;
  }

  public KeyComparer(Func<T, object> getKey)
  {
    _getKey = getKey;
  }

  public bool Equals(T? x, T? y)
  {
    return _getKey == null
      ? _keyNames.All(key =>
        x!.Get(key).Equals(y!.Get(key)))
      : _getKey(x!).Equals(_getKey(y!));
  }

  public int GetHashCode([DisallowNull] T obj)
  {
    // XOR of the key hashes makes the result independent of key order.
    return _getKey == null
      ? _keyNames.Select(name => obj.Get(name).GetHashCode())
        .Aggregate(0, (acc, hashcode) => acc ^ hashcode)
      : _getKey(obj).GetHashCode();
  }
}
