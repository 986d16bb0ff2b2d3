/*
 * Helpers that turn sequences into dictionaries without throwing on null input or repeated keys,
 * and that read dictionary values by name with a case-insensitive fallback.
 */
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class DictionaryExtension
{
    public static Dictionary<TKey, TSource> SafeToDictionary<TSource, TKey>(this IEnumerable<TSource>? source,
        Func<TSource, TKey> keySelector)
        where TKey : notnull
    {
        var result = new Dictionary<TKey, TSource>();
        // A null source or key selector yields an empty dictionary; on a repeated key TryAdd keeps
        // the first item.
        if (source != null && source.Any() && keySelector != null)
            foreach (var item in source)
                result.TryAdd(keySelector(item), item);
        return result;
    }

    public static ConcurrentDictionary<TKey, TSource> SafeToConcurrentDictionary<TSource, TKey>(
        this IEnumerable<TSource>? source, Func<TSource, TKey> keySelector) where TKey : notnull
    {
        var result = new ConcurrentDictionary<TKey, TSource>();
        if (source != null && source.Any() && keySelector != null)
            foreach (var item in source)
                result.TryAdd(keySelector(item), item);
        return result;
    }

    public static T? GetValue<T>(this IDictionary<string, object?> dict, string name, T? defaultValue = default)
    {
        object? value = null;
        if (!dict.TryGetValue(name, out value))
        {
            // With no exact key, this scans for a key equal ignoring case, so "count" finds
            // "Count"; a default pair has a null key, meaning no match.
            var keyVal = dict.FirstOrDefault(k_ => k_.Key.Is(name));
            if (keyVal.Key != null)
                value = keyVal.Value;
        }

        // A value of another type gives the default, so GetValue<string> on an int entry returns
        // defaultValue.
        return value is T tVal ? tVal : defaultValue;
    }
}
