// Stand-in for ASP.NET MVC 5's System.Web.Mvc (the Microsoft.AspNet.Mvc package is not served here): the controller
// base with the members the web portal's (033) controllers call, over the System.Web request of the current context.
using System.Dynamic;
using System.Security.Principal;
using System.Text;
using System.Web.Routing;

namespace System.Web.Mvc
{
    public abstract class Controller
    {
        private HttpContextBase _httpContext;
        private UrlHelper _url;

        public HttpContextBase HttpContext
        {
            get
            {
                if (_httpContext == null && System.Web.HttpContext.Current != null)
                {
                    _httpContext = new HttpContextWrapper(System.Web.HttpContext.Current);
                }
                return _httpContext;
            }
        }

        public HttpRequestBase Request => HttpContext?.Request;

        public HttpResponseBase Response => HttpContext?.Response;

        public HttpSessionStateBase Session => HttpContext?.Session;

        public HttpServerUtilityBase Server => HttpContext?.Server;

        public IPrincipal User => HttpContext?.User;

        public UrlHelper Url
        {
            get { return _url ?? (_url = new UrlHelper(Request?.RequestContext)); }
            set { _url = value; }
        }

        public dynamic ViewBag { get; } = new ExpandoObject();

        protected internal ViewResult View()
        {
            return new ViewResult();
        }

        protected internal ViewResult View(string viewName)
        {
            return new ViewResult { ViewName = viewName };
        }

        protected internal ViewResult View(object model)
        {
            return new ViewResult { Model = model };
        }

        protected internal JsonResult Json(object data)
        {
            return new JsonResult { Data = data };
        }

        protected internal JsonResult Json(object data, JsonRequestBehavior behavior)
        {
            return new JsonResult { Data = data, JsonRequestBehavior = behavior };
        }

        protected internal ContentResult Content(string content)
        {
            return new ContentResult { Content = content };
        }

        protected internal ContentResult Content(string content, string contentType)
        {
            return new ContentResult { Content = content, ContentType = contentType };
        }

        protected internal virtual JavaScriptResult JavaScript(string script)
        {
            return new JavaScriptResult { Script = script };
        }

        protected internal FileContentResult File(byte[] fileContents, string contentType, string fileDownloadName)
        {
            return new FileContentResult(fileContents, contentType) { FileDownloadName = fileDownloadName };
        }

        protected internal RedirectResult Redirect(string url)
        {
            return new RedirectResult(url);
        }

        protected internal RedirectToRouteResult RedirectToAction(string actionName)
        {
            return RedirectToAction(actionName, null, null);
        }

        protected internal RedirectToRouteResult RedirectToAction(string actionName, object routeValues)
        {
            return RedirectToAction(actionName, null, routeValues);
        }

        protected internal RedirectToRouteResult RedirectToAction(string actionName, string controllerName)
        {
            return RedirectToAction(actionName, controllerName, null);
        }

        private RedirectToRouteResult RedirectToAction(string actionName, string controllerName, object routeValues)
        {
            var values = new RouteValueDictionary(routeValues) { ["action"] = actionName };
            if (controllerName != null)
            {
                values["controller"] = controllerName;
            }
            return new RedirectToRouteResult(values);
        }
    }
}
