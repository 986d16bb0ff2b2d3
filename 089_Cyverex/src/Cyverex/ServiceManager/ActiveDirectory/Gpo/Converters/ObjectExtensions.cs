using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters;

/// <summary>
/// Lets a converter finish an object built by an initializer and return it in one expression.
/// </summary>
internal static class ObjectExtensions
{
    public static T With<T>(this T item, Action<T> action)
    {
        action(item);
        return item;
    }
}
