namespace Cyverex.ServiceManager.Reporting.Html;

/// <summary>
/// HTML code generator
/// </summary>
internal static class HtmlHelper
{
    /// <summary>
    /// Gets the class attribute
    /// </summary>
    public static string GetCss(string? css)
    {
        return string.IsNullOrWhiteSpace(css) ? string.Empty : $" class=\"{css}\"";
    }

    /// <summary>
    /// Gets the id attribute
    /// </summary>
    public static string GetId(string? id)
    {
        return string.IsNullOrWhiteSpace(id) ? string.Empty : $" id=\"{id}\"";
    }

    /// <summary>
    /// Returns HTML block for rowSpan
    /// </summary>
    public static string GetRowSpan(int i)
    {
        return i <= 1 ? string.Empty : $" rowSpan=\"{i}\"";
    }

    /// <summary>
    /// Returns HTML block for colSpan
    /// </summary>
    public static string GetColSpan(int i)
    {
        return i <= 1 ? string.Empty : $" colSpan=\"{i}\"";
    }

    /// <summary>
    /// Returns table header
    /// </summary>
    public static string BeginTable(string? css = null)
    {
        return $"<table{GetCss(css)}><tbody>";
    }

    /// <summary>
    /// Returns table footer
    /// </summary>
    public static string CloseTable()
    {
        return "</tbody></table>";
    }

    /// <summary>
    /// Adds HTML header to the row
    /// </summary>
    public static string AddHeader(string content, int colSpan = 1, int rowSpan = 1, string? css = null)
    {
        return AddElement("th", content, css, colSpan, rowSpan);
    }

    /// <summary>
    /// Adds HTML data cell to the row
    /// </summary>
    public static string AddData(string content, int colSpan = 1, int rowSpan = 1, string? css = null, string? id = null)
    {
        return AddElement("td", content, css, colSpan, rowSpan, id);
    }

    public static string AddDiv(string content, string? css = null)
    {
        return $"<div{GetCss(css)}>{content}</div>";
    }

    public static string AddSpan(string content, string? css = null)
    {
        return $"<span{GetCss(css)}>{content}</span>";
    }

    /// <summary>
    /// Begins table row
    /// </summary>
    public static string BeginRow(string? css = null, string? id = null)
    {
        return $"<tr{GetId(id)}{GetCss(css)}>";
    }

    /// <summary>
    /// Closes table row
    /// </summary>
    public static string CloseRow()
    {
        return "</tr>";
    }

    public static string EmptyData()
    {
        return EmptyElement("td");
    }

    private static string AddElement(string tag, string content, string? css = null, int colSpan = 1, int rowSpan = 1, string? id = null)
    {
        return $"<{tag}{GetId(id)}{GetCss(css)}{GetColSpan(colSpan)}{GetRowSpan(rowSpan)}>{content}</{tag}>";
    }

    private static string EmptyElement(string tag)
    {
        return $"<{tag} />";
    }
}
