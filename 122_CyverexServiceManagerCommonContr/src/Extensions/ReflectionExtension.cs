/*
 * Reads fields or properties and calls methods by name through reflection, public or not, and
 * works out a collection's item type.
 */
using System.Collections;
using System.Reflection;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class ReflectionExtension
{
    public static object? GetReflectionValue(this object? instance, string name)
    {
        if (instance == null)
            return null;
        // A field wins over a property of the same name; only instance members are searched, and
        // null means neither was found.
        var fld = instance.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (fld is not null)
            return fld.GetValue(instance);
        var prop = instance.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (prop is not null)
            return prop.GetValue(instance);
        return null;
    }
    public static Type? GetElementType(this ICollection? value)
    {
        var valType = value?.GetType();
        if (valType is null)
            return null;
        // Checks go in order: array element type, the indexer's type (a List<int> gives int), a
        // lone generic argument, then the runtime type of an item.
        if (valType.HasElementType)
            return valType.GetElementType();
        var itemProp = valType.GetProperties().FirstOrDefault(m => m.Name is "Item")?.PropertyType;
        if (itemProp is not null)
            return itemProp;
        if (valType.IsGenericType && valType.GetGenericArguments().Length is 1)
            return valType.GetGenericArguments().FirstOrDefault();
        return value!.Count > 1 ? value.OfType<object>().First().GetType() : null;
    }

    public static object? Invoke(this object? instance, string methodName, params object?[]? args)
    {
        // Lookup is by name only and gives null when no method matches; instance must not be null.
        var method = instance!.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        return method?.Invoke(instance, args);
    }
}
