// Stand-in for ASP.NET MVC 5's System.Web.Mvc (the Microsoft.AspNet.Mvc package is not served here): the action
// results the web portal's (033) controllers return. Views are not in the sources, so a view result names its view only.
using System.Web.Routing;
using Newtonsoft.Json;

namespace System.Web.Mvc
{
    public abstract class ActionResult
    {
    }

    public class ViewResult : ActionResult
    {
        public string ViewName { get; set; }

        public object Model { get; set; }
    }

    public enum JsonRequestBehavior
    {
        AllowGet,
        DenyGet
    }

    public class JsonResult : ActionResult
    {
        public object Data { get; set; }

        public JsonRequestBehavior JsonRequestBehavior { get; set; } = JsonRequestBehavior.DenyGet;

        public int? MaxJsonLength { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(Data);
        }
    }

    public class ContentResult : ActionResult
    {
        public string Content { get; set; }

        public string ContentType { get; set; }
    }

    /// <summary>Script the client runs (MVC writes it with the application/x-javascript content type).</summary>
    public class JavaScriptResult : ActionResult
    {
        public string Script { get; set; }
    }

    public class FileContentResult : ActionResult
    {
        public FileContentResult(byte[] fileContents, string contentType)
        {
            FileContents = fileContents;
            ContentType = contentType;
        }

        public byte[] FileContents { get; }

        public string ContentType { get; }

        public string FileDownloadName { get; set; }
    }

    public class RedirectResult : ActionResult
    {
        public RedirectResult(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public class RedirectToRouteResult : ActionResult
    {
        public RedirectToRouteResult(RouteValueDictionary routeValues)
        {
            RouteValues = routeValues;
        }

        public RouteValueDictionary RouteValues { get; }
    }
}

namespace System.Web.Mvc
{
    public class HttpUnauthorizedResult : ActionResult
    {
    }
}
