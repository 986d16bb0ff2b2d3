/*
 * String helpers for case-insensitive comparison, first-letter casing, tolerant formatting,
 * SHA-256 hashing and a hash code read from a non-public string method through reflection.
 */
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.ServiceManager.Common.Contracts;

public static class StringExtension
{
    /// <summary>
    /// Looked up once when the class initializes; null if the runtime has no such method.
    /// </summary>
    private static MethodInfo? hashMethod = GetHashMethod();
    public static string? Camelize(this string? value)
    {
        // Only a leading letter changes: "Name" gives "name", "ABC" gives "aBC", and "1a" stays as
        // it is.
        if (!string.IsNullOrEmpty(value) && char.IsLetter(value, 0) && !char.IsLower(value, 0))
            return value.Substring(0, 1).ToLower() + value.Substring(1);
        return value;
    }

    public static bool Is(this string? itself, string? value)
    {
        // Ordinal and case-insensitive; null equals only null.
        if (itself == null)
            return value == null;
        return itself.Equals(value, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsEmpty(this string? itself)
    {
        if (itself == null)
            return true;
        return string.IsNullOrEmpty(itself);
    }

    public static bool IsAnyOf(this string? itself, params string[]? values)
    {
        if (values == null)
            return false;
        // A null itself matches only a null entry.
        return values.Any(m => itself.Is(m));
    }

    public static bool HasAnyOf(this IEnumerable<string?>? collection, params string[]? checkValues)
    {
        // Null or empty on either side gives false.
        if (collection?.Any() != true || checkValues?.Any() != true)
            return false;
        return checkValues.Any(p => collection.Any(m => m.Is(p)));
    }

    public static string CommaJoin(this IEnumerable<string> parts)
    {
        return string.Join(", ", parts);
    }

    public static string? Pascalize(this string? value)
    {
        if (!string.IsNullOrEmpty(value) && char.IsLetter(value, 0) && !char.IsUpper(value, 0))
            return value.Substring(0, 1).ToUpper() + value.Substring(1);
        return value;
    }

    public static string? SafeFormat(this string? messageTemplate, params object[]? args)
    {
        if (string.IsNullOrEmpty(messageTemplate)) return messageTemplate;
        try
        {
            // A template the arguments can't fill, e.g. "{0} {1}" with one argument, comes back
            // unchanged.
            return args?.Any() == true ? string.Format(messageTemplate, args) : messageTemplate;
        }
        catch (Exception)
        {
            return messageTemplate;
        }
    }

    public static byte[]? ToHash(this string? input)
    {
        // Null or empty gives null; otherwise the result is the 32 SHA-256 bytes of the UTF-8
        // text.
        if (string.IsNullOrEmpty(input))
            return null;
        return SHA256.HashData(Encoding.UTF8.GetBytes(input));
    }

    public static string? ToBase64Hash(this string? input)
    {
        if (string.IsNullOrEmpty(input))
            return null;
        // 32 bytes encode to 44 Base64 characters.
        return Convert.ToBase64String(input.ToHash()!);
    }

    public static int? GetNonRandomizedHashCode(this string? input)
    {
        if (!string.IsNullOrEmpty(input))
            try
            {
                // Null comes back when the method wasn't found, the call threw or it returned a
                // non-int.
                if (hashMethod?.Invoke(input, default) is int result)
                    return result;
            }
            catch
            {
            }

        return null;
    }

    private static MethodInfo? GetHashMethod()
    {
        return typeof(string).GetMethod("GetNonRandomizedHashCode",
            BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
