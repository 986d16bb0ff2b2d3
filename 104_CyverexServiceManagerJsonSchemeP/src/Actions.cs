/*
 * Builds action strings, each a verb or "verb=argument", by plain concatenation with no escaping.
 * BindableActions reuses Redirect and ShowProps with placeholder arguments. The parameterless
 * Refresh forwards a null id to the overload.
 */
namespace Cyverex.ServiceManager.JsonScheme.Paths;

public static class Actions
{
    public static string Redirect(string to)
    {
        return "redirect.to=" + to;
    }

    public static string Refresh()
    {
        string? controlId = null;
        return Refresh(controlId);
    }

    public static string Refresh(string? controlId)
    {
        // A null, empty or whitespace id yields just "refresh", because concatenating null adds
        // nothing. Otherwise the id "grid" gives "refresh>grid".
        return "refresh" + (string.IsNullOrWhiteSpace(controlId) ? null : ">" + controlId);
    }

    public static string ShowClientComponent(string componentPath, bool? reloadAfterClose = null)
    {
        // Only true appends ",reloadAfterClose"; false and null both give the bare
        // "show.clientComponent=path".
        return "show.clientComponent=" + componentPath + (reloadAfterClose == true ? ",reloadAfterClose" : null);
    }

    public static string ShowProps(string objectPath)
    {
        return "show.props=" + objectPath;
    }

    public static string ShowNew(string objectPath)
    {
        return "show.new=" + objectPath;
    }

    public static string ShowAction(string actionUrl)
    {
        return "show.actionUrl=" + actionUrl;
    }

    public static string SaveSQ
    {
        get { return "savedQuery.save"; }
    }

    public static string Logout
    {
        get { return "logout"; }
    }

    /// <summary>
    /// Evaluates to "reload", the member's own name in lower case.
    /// </summary>
    public static readonly string Reload = nameof(Reload).ToLowerInvariant() ?? "";
}

public class ShowActionParameters
{
    public const string ReloadAfterClose = "reloadAfterClose";
}
