using System.Dynamic;
using Cyverex.ServiceManager.Common.Contracts.Extensions;

namespace Cyverex.ServiceManager.Common.Contracts;

public static class DynamicExtension
{
    /// <summary>
    ///     Set an ExpandoObject property only if it hasn't been previously set
    /// </summary>
    public static bool TrySetValue(this ExpandoObject expando, string name, object value)
    {
        // A null expando reports failure instead of throwing, so callers can chain it on optional
        // objects.
        if (expando == null)
            return false;
        // TryAdd keeps an existing value, so a second set with the same name returns false and
        // changes nothing.
        return expando.TryAdd(name, value);
    }

    /// <summary>
    ///     Checks if the expando object has the property set
    /// </summary>
    public static bool IsValueSet(this ExpandoObject expando, string name)
    {
        var dict = expando as IDictionary<string, object>;
        // Name matching ignores case, unlike the expando's own lookup, so "Id" counts as set when
        // only "id" exists.
        return dict?.Keys.Any(k_ => k_.Is(name)) ?? false;
    }

    /// <summary>
    ///     Get a value from an ExpandoObject otherwise return a default value
    /// </summary>
    public static T? GetValue<T>(this ExpandoObject expando, string name, T? defaultValue = default)
    {
        var dict = expando as IDictionary<string, object>;
        return dict == null ? defaultValue : dict.GetValue(name, defaultValue);
    }

    /// <summary>
    ///     Create copy of ExpandoObject
    /// </summary>
    public static ExpandoObject Clone(this ExpandoObject expando)
    {
        var clone = new ExpandoObject();
        // The copy is shallow: reference values are shared between the original and the clone.
        foreach (var kv in expando)
            clone.TrySetValue(kv.Key, kv.Value);
        return clone;
    }
}
