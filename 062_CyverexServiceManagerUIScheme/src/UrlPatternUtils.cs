/*
 * Turns URL suffixes into regex end patterns: "a/b" gives ".*a\/b$" from GetUrlPattern or "a\/b$"
 * from GetCutUrlPattern, and blank or null input gives null.
 */
namespace Cyverex.ServiceManager.UIScheme;

public class UrlPatternUtils
{
    public static string GetUrlPattern(string urlSuffix)
    {
        if (!string.IsNullOrWhiteSpace(urlSuffix))
        {
            return $".*{GetCutUrlPattern(urlSuffix)}";
        }
        return null;
    }

    public static string GetCutUrlPattern(string urlSuffix)
    {
        if (urlSuffix == null)
        {
            return null;
        }
        return $"{urlSuffix.Replace("/", "\\/")}$";
    }
}
