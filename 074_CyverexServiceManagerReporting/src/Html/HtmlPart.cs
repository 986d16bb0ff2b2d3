/*
 * Growable HTML buffer with a fluent API: each method appends markup built by HtmlHelper and
 * returns the same instance, so calls chain, e.g. BeginTable().BeginRow().AddHeader(x).CloseRow().
 * Callers must pair Begin and Close calls themselves, because nothing checks nesting. The text is
 * read through ToString or the implicit string conversion, so an HtmlPart can be passed straight
 * to methods that take string content.
 */
using System.Text;

namespace Cyverex.ServiceManager.Reporting.Html;

public class HtmlPart
{
#pragma warning disable CA1052 // Static holder types should be Static or NotInheritable
    private StringBuilder result = new StringBuilder();

    public HtmlPart()
    {
    }

    /// <summary>
    /// The report tables use this to return their cached markup instead of building it again.
    /// </summary>
    public bool NotEmpty => result.Length > 0;

    public static implicit operator string(HtmlPart p)
    {
        return p.result.ToString();
    }

    public override string ToString()
    {
        return result.ToString();
    }

    public HtmlPart Add(string part)
    {
        // Appends raw text with no escaping.
        _ = result.Append(part);
        return this;
    }

    /// <summary>
    /// Null content is written as an empty cell.
    /// </summary>
    public HtmlPart AddData(string? content, int colSpan = 1, int rowSpan = 1, string? css = null, string? id = null)
    {
        Append(HtmlHelper.AddData(content ?? string.Empty, colSpan, rowSpan, css, id));
        return this;
    }

    public HtmlPart AddHeader(string content, int colSpan = 1, int rowSpan = 1, string? css = null)
    {
        Append(HtmlHelper.AddHeader(content, colSpan, rowSpan, css));
        return this;
    }

    public HtmlPart AddJoin(string separator, IEnumerable<string> values)
    {
        _ = result.AppendJoin(separator, values);
        return this;
    }

    public HtmlPart BeginRow(string? css = null, string? id = null)
    {
        Append(HtmlHelper.BeginRow(css, id));
        return this;
    }

    public HtmlPart BeginTable(string? css = null)
    {
        Append(HtmlHelper.BeginTable(css));
        return this;
    }

    public HtmlPart CloseRow()
    {
        Append(HtmlHelper.CloseRow());
        return this;
    }

    public HtmlPart CloseTable()
    {
        Append(HtmlHelper.CloseTable());
        return this;
    }

    private void Append(string s)
    {
        _ = result.Append(s);
    }
}
