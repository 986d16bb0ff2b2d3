/*
 * Answers the root-level index.html route by adding the CSP header and redirecting to the site
 * root "~/". Responses are uncacheable and filtered by AppStateFilter.
 */
using Microsoft.AspNetCore.Mvc;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.UIScheme.Api
{
	[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
	[ServiceFilter(typeof(AppStateFilter))]
	public class IndexController : ControllerBase
	{
		[Route(RootPaths.IndexHtml)]
		[HttpGet]
		[ApiExplorerSettings(IgnoreApi = true)]
		public ActionResult IndexHtml()
		{
			ResponseExtentions.AddCspHeaders(Response);
			return Redirect(RootPaths.SiteRoot);
		}
	}
}
