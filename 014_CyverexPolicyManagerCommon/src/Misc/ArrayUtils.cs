using System;
namespace Cyverex.PolicyManager.Common.Misc
{
/// <summary>
/// Utility class for manipulating byte arrays.
/// </summary>
public class ArrayUtils
{
    /// <summary>
    /// Creates a copy of the array.
    /// </summary>
    /// <returns>null if array is null or empty.</returns>
    public static byte[] CopyOrNull(byte[] source)
    {
        // An empty array returns null as well, so callers cannot tell empty input from missing
        // input.
        if (source == null || source.Length == 0)
        {
            return null;
        }

        // The result is a new array, so changes to the copy do not affect the source.
        var b = new byte[source.Length];
        Array.Copy(source, b, source.Length);
        return b;
    }
}
}
