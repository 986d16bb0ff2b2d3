/*
 * String helpers used across the service code: first-letter case conversion, case-insensitive
 * comparison and membership, comma joining, exception-free formatting, SHA-256 hashing and a
 * reflective non-randomized hash. The comparison helpers build on Is, so null handling stays the
 * same in all of them: null matches only null. SafeFormat is what the templated
 * StatusCodeException constructors use to build messages. GetNonRandomizedHashCode looks up a
 * non-public string method once, when the class is first used, and returns null whenever that
 * lookup or the call fails.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.ServiceManager.Common.Contracts;

public static class StringExtension
{
    /// <summary>
    /// 字符串转驼峰格式(首字母小写）
    /// </summary>
    /// <param name="value">原始字符串</param>
    /// <returns>驼峰式结果</returns>
    public static string Camelize(this string value)
    {
        // Only the first character changes, and only when it is an uppercase letter, e.g.
        // "URLValue" becomes "uRLValue", while "_Name" and "" come back unchanged.
        if (!string.IsNullOrEmpty(value) && char.IsLetter(value, 0) && !char.IsLower(value, 0))
        {
            return value.Substring(0, 1).ToLower() + value.Substring(1);
        }

        return value;
    }

    /// <summary>
    /// 字符串大小写不敏感比较
    /// </summary>
    /// <param name="itself">当前字符串</param>
    /// <param name="value">预期字符串</param>
    /// <returns>结果</returns>
    public static bool Is(this string itself, string value)
    {
        // Null equals only null; a non-null string never equals null.
        if (itself == null)
        {
            return value == null;
        }

        return itself.Equals(value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 字符串是不是为空：null或empty
    /// </summary>
    /// <param name="itself">当前字符串</param>
    /// <returns>结果</returns>
    public static bool IsEmpty(this string itself)
    {
        if (itself == null)
        {
            return true;
        }

        return string.IsNullOrEmpty(itself);
    }

    /// <summary>
    /// 当前字符串，是不是至少等于几个预期字符串的一个（大小写不敏感）
    /// </summary>
    /// <param name="itself">当前字符串</param>
    /// <param name="values">预期值集合</param>
    /// <returns>判等结果</returns>
    public static bool IsAnyOf(this string itself, params string[] values)
    {
        // A null array, e.g. IsAnyOf(null), gives false; a null element inside the array does
        // match a null itself.
        if (values == null)
        {
            return false;
        }

        return values.Any(m => Is(itself, m));
    }

    /// <summary>
    /// 当前字符串集合中是否有任何一个字符串，等于预期字符串（大小写不敏感）
    /// </summary>
    /// <param name="collection">当前集合</param>
    /// <param name="checkValues">待检查字符串集合，支持多个</param>
    /// <returns>检查结果</returns>
    public static bool HasAnyOf(this IEnumerable<string> collection, params string[] checkValues)
    {
        // A null or empty input on either side gives false rather than throwing.
        if (collection == null || !collection.Any() || checkValues == null || !checkValues.Any())
        {
            return false;
        }

        // Compares every check value against every element; null elements are handled by Is and
        // match only a null check value.
        return checkValues.Any(p => collection.Any(m => m.Is(p)));
    }

    /// <summary>
    /// 把字符串集合，按逗号分隔合并为一个字符串
    /// </summary>
    /// <param name="parts">字符串集合</param>
    /// <returns>合并后的结果</returns>
    public static string CommaJoin(this IEnumerable<string> parts)
    {
        // string.Join throws ArgumentNullException when parts is null; null elements become empty
        // text.
        return string.Join(", ", parts);
    }

    /// <summary>
    /// 字符串转Pascal格式（变换首字母大写）
    /// </summary>
    /// <param name="value">原始字符串</param>
    /// <returns>pascal格式结果</returns>
    public static string Pascalize(this string value)
    {
        // Mirror of Camelize: only a lowercase first letter is raised, e.g. "userName" becomes
        // "UserName".
        if (!string.IsNullOrEmpty(value) && char.IsLetter(value, 0) && !char.IsUpper(value, 0))
        {
            return value.Substring(0, 1).ToUpper() + value.Substring(1);
        }

        return value;
    }

    /// <summary>
    /// 将字符串模板格式化替换
    /// </summary>
    /// <param name="messageTemplate">可能是待格式化的消息模板</param>
    /// <param name="args">格式化参数</param>
    /// <returns>格式化结果</returns>
    public static string SafeFormat(this string messageTemplate, params object[] args)
    {
        if (string.IsNullOrEmpty(messageTemplate))
        {
            return messageTemplate;
        }

        try
        {
            // With no args the template is returned untouched, so literal braces survive; with
            // args, a FormatException such as "{1}" given only one argument is caught and the raw
            // template is returned.
            return args != null && args.Any() ? string.Format(messageTemplate, args) : messageTemplate;
        }
        catch (Exception)
        {
            return messageTemplate;
        }
    }

    /// <summary>
    /// Returns null for null or empty input; otherwise the 32-byte SHA-256 digest of the UTF-8
    /// bytes.
    /// </summary>
    public static byte[] ToHash(this string input)
    {
        if (string.IsNullOrEmpty(input))
            return null;
        return SHA256.HashData(Encoding.UTF8.GetBytes(input));
    }

    /// <summary>
    /// A 32-byte digest encodes to a 44-character Base64 string; null or empty input gives null.
    /// </summary>
    public static string ToBase64Hash(this string input)
    {
        if (string.IsNullOrEmpty(input))
            return null;
        return Convert.ToBase64String(input.ToHash());
    }


    /// <summary>
    /// Resolved once, when the class is first used; stays null if the runtime's string type has no
    /// such non-public instance method.
    /// </summary>
    private static readonly MethodInfo? hashMethod = GetHashMethod();

    private static MethodInfo GetHashMethod()
    {
        return typeof(string).GetMethod(
            "GetNonRandomizedHashCode",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod
        );
    }

    /// <summary>
    /// 获取字符串的非随机化哈希码
    /// </summary>
    public static int? GetNonRandomizedHashCode(this string? input)
    {
        // Null input, empty input or a missing method skips the call and returns null.
        if (!string.IsNullOrEmpty(input) && hashMethod != null)
            try
            {
                // 调用私有方法并返回结果
                var result = hashMethod.Invoke(input, null);
                // Any non-int result or any exception thrown by Invoke also falls through to null.
                if (result is int hashCode)
                    return hashCode;
            }
            catch
            {
                // ignored
            }

        return null;
    }
}
