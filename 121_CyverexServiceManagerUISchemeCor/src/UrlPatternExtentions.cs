/*
 * Turns a URL suffix into regexes: "/edit" gives the end-anchored "\/edit$", and the full pattern
 * prepends ".*". A null suffix gives null for both patterns.
 */
namespace Cyverex.ServiceManager.UIScheme.Core;

public static class UrlPatternExtentions
{
    public static string? GetCutUrlPattern(this string? urlSuffix)
    {
        if (urlSuffix == null)
        {
            return null;
        }

        var urlPattern = urlSuffix.Replace("/", @"\/") + "$";
        return urlPattern;
    }

    public static string? GetUrlPattern(this string? urlSuffix)
    {
        var cutUrlPattern = GetCutUrlPattern(urlSuffix);
        return !string.IsNullOrWhiteSpace(cutUrlPattern)
            ? @".*" + cutUrlPattern
            : null;
    }
}
