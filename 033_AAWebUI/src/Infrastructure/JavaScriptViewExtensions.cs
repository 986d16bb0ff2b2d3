using System.Web.Mvc;

namespace AAWebUI.Infrastructure
{
	/// <summary>Views the page loads as script: the view, with the data the action put in ViewBag, served as JavaScript.</summary>
	internal static class JavaScriptViewExtensions
	{
		public static ViewResult JavaScriptFromView(this Controller controller, object model)
		{
			if (controller.Response != null)
				controller.Response.ContentType = "application/javascript";
			return new ViewResult { Model = model };
		}
	}
}
