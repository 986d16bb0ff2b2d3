/*
 * Static helpers that turn HTML into plain text by removing tags with a regular expression, and
 * that sanitize HTML through one shared HtmlSanitizer.
 */
using System.Text.RegularExpressions;
using AngleSharp;
using Ganss.Xss;

namespace Cyverex.ServiceManager.Reporting.Html;

public static class HtmlUtils
{
    private static readonly Regex removeHtmlTagsRegex = new Regex("(<([^>]+)>)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    private static HtmlSanitizer Sanitizer { get; set; } = new HtmlSanitizer();

    public static string ConvertToText(string html)
    {
        // Only <...> spans are removed; entities such as &amp; stay as they are.
        return removeHtmlTagsRegex.Replace(html, string.Empty);
    }

    public static string SanitizeHtml(string html)
    {
        return Sanitizer.Sanitize(html);
    }
}
