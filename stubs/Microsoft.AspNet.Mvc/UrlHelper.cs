// Stand-in for ASP.NET MVC 5's System.Web.Mvc (the Microsoft.AspNet.Mvc package is not served here): the URL helper
// the web portal's (033) controllers use: application-relative paths and conventional {controller}/{action} URLs.
using System.Web.Routing;

namespace System.Web.Mvc
{
    public class UrlHelper
    {
        public UrlHelper(RequestContext requestContext)
        {
            RequestContext = requestContext;
        }

        public RequestContext RequestContext { get; }

        public string Content(string contentPath)
        {
            return VirtualPathUtility.ToAbsolute(contentPath, RequestContext?.HttpContext?.Request?.ApplicationPath ?? "/");
        }

        public string Action(string actionName)
        {
            return Action(actionName, RequestContext?.RouteData?.Values["controller"] as string);
        }

        public bool IsLocalUrl(string url)
        {
            return !string.IsNullOrEmpty(url)
                && ((url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))) || (url.Length > 1 && url[0] == '~' && url[1] == '/'));
        }

        public string Action(string actionName, string controllerName)
        {
            string root = RequestContext?.HttpContext?.Request?.ApplicationPath ?? "/";
            return VirtualPathUtility.AppendTrailingSlash(root) + controllerName + "/" + actionName;
        }
    }
}
