/*
 * Builds the plain action strings of the JSON scheme, each a keyword optionally followed by
 * "=value" or ">target". The members share no state and can be called in any order.
 */
namespace Cyverex.ServiceManager.JsonScheme.Strings
{
    public static class Actions
    {
        public static string Redirect(string to)
        {
            return @$"redirect.to={to}";
        }

        public static string Refresh()
        {
            return Refresh(controlId: null);
        }

        public static string Refresh(string controlId)
        {
            // A null, empty or whitespace controlId inserts null, which adds nothing, so the
            // result is "refresh". Otherwise "grid" gives "refresh>grid".
            return $@"refresh{(string.IsNullOrWhiteSpace(controlId) ? null : $">{controlId}")}";
        }

        public static string ShowClientComponent(string componentPath, bool? reloadAfterClose = null)
        {
            // Only true adds the suffix; null and false leave it out. For example, "a/b" with true
            // gives "show.clientComponent=a/b,reloadAfterClose".
            return @$"show.clientComponent={componentPath}{(reloadAfterClose == true ? ",reloadAfterClose" : null)}";
        }

        public static string ShowAction(string actionUrl)
        {
            return $"show.actionUrl={actionUrl}";
        }

        public static string Logout => "logout";
    }
}
