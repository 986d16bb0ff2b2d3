/*
 * LINQ helpers for null-tolerant emptiness checks and comma-joined string output.
 */
namespace Cyverex.Agent.ForestRecovery.Extensions;

public static class ArrayExtensions
{
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> array) => array is null || array.Count() == 0;

    public static string ToJoinedString(this IEnumerable<string> array, string token = ", ") => string.Join(token, array ?? Array.Empty<string>());
    /// <summary>
    /// Each element fills {0} in format, so '{0}' over a, b gives 'a', 'b'.
    /// </summary>
    public static string ToFormattedString(this IEnumerable<string> array, string format) => array
        .Select(a => string.Format(format, a))
        .ToJoinedString(", ");
}
