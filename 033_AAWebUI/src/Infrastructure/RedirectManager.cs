/*
 * Builds and issues redirects for sign-in: back to a caller's return URL, to the login landing
 * page, or to the forms sign-in page. Return URLs are normalized first. One that is blank, made
 * only of slashes and tildes, not local, or containing a prohibited fragment becomes the
 * application root "~/". A return URL carried forward is appended, URL-encoded, under the
 * configured query parameter.
 */
using System;
using System.Web;

namespace AAWebUI.Infrastructure
{
	internal static class RedirectManager
	{
		internal static readonly string HomePage;

		static RedirectManager()
		{
			// The app virtual path is "/" at site root and "/name" otherwise, so a slash is added
			// only in the second case; e.g. "/portal" gives "/portal/QuickSearch/Index#/app/home".
			HomePage = HttpRuntime.AppDomainAppVirtualPath == "/" ?
				HttpRuntime.AppDomainAppVirtualPath + "QuickSearch/Index#/app/home" :
				HttpRuntime.AppDomainAppVirtualPath + "/QuickSearch/Index#/app/home";
		}

		internal static void RedirectToRedirectUrl(HttpContext context, bool endResponse, string[] prohibitedPaths)
		{
			if (context == null) return;

			var redirectUrl = UrlFromReturnUrl(new System.Web.Mvc.UrlHelper(context.Request.RequestContext), context.Request.QueryString[AppSettings.ReturnUrlParameter], prohibitedPaths);
			context.Response.Redirect(redirectUrl, endResponse);
		}

		internal static string UrlFromReturnUrl(System.Web.Mvc.UrlHelper urlHelper, string returnUrl, string[] prohibitedPaths)
		{
			returnUrl = NormalizeReturnUrl(returnUrl);

			return !string.IsNullOrWhiteSpace(returnUrl) &&
			       urlHelper.IsLocalUrl(returnUrl) &&
			       !IsProhibitedPath(returnUrl, prohibitedPaths)
				? returnUrl
				: "~/";
		}
		internal static bool RedirectToAuthenticationLanding(HttpContext context, bool endResponse, bool detectSelf)
		{
			if (context == null) return false;

			// With no return URL parameter, the current request's escaped path and query is used,
			// so after sign-in the user comes back to the page first requested.
			var landingRedirectUrl = MakeUrl(AppSettings.LoginLandingPage, context.Request.QueryString[AppSettings.ReturnUrlParameter] ?? context.Request.Url.GetComponents(UriComponents.PathAndQuery, UriFormat.UriEscaped));
			// With detectSelf, no redirect happens and false is returned when the request is
			// already for the landing page. The comparison ignores case, after a leading slash is
			// added to the current path.
			if (detectSelf)
			{
				var currentPath = context.Request.Url.GetComponents(UriComponents.Path, UriFormat.Unescaped);
				currentPath = currentPath.Length > 0 && !currentPath.StartsWith("/") ? "/" + currentPath : currentPath;
				var landingPath = System.Web.VirtualPathUtility.ToAbsolute(AppSettings.LoginLandingPage);

				if (string.Equals(currentPath, landingPath, StringComparison.OrdinalIgnoreCase)) return false;
			}

			context.Response.Redirect(landingRedirectUrl, endResponse);
			return true;
		}
		internal static void RedirectToAuthenticationForms(HttpContext context, bool endResponse)
		{
			if (context == null) return;

			context.Response.Redirect(MakeUrl(AppSettings.FormsAuthPage, context.Request.QueryString[AppSettings.ReturnUrlParameter]), endResponse);
		}

		private static string MakeUrl(string path, string returnUrl)
		{
			returnUrl = NormalizeReturnUrl(returnUrl);

			// No query is added when the return URL is blank or equals the app virtual path,
			// ignoring case; e.g. an app at "/portal" with return URL "/PORTAL" yields just the
			// page path.
			return string.IsNullOrWhiteSpace(returnUrl) ||
				   string.Equals(returnUrl, HttpRuntime.AppDomainAppVirtualPath, StringComparison.OrdinalIgnoreCase)
				? path
				: path + $"?{AppSettings.ReturnUrlParameter}=" + System.Web.HttpUtility.UrlEncode(returnUrl);
		}
		private static bool IsProhibitedPath(string url, string[] prohibitedPaths)
		{
			if (prohibitedPaths == null || prohibitedPaths.Length == 0) return false;
			// When prohibited paths are given, a blank URL counts as prohibited, and a match is
			// any case-insensitive substring hit.
			if (string.IsNullOrWhiteSpace(url)) return true;

			foreach (var prohibitedPath in prohibitedPaths)
			{
				if (url.IndexOf(prohibitedPath, StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}

			return false;
		}
		private static string NormalizeReturnUrl(string url)
		{
			if (string.IsNullOrWhiteSpace(url)) return url;

			url = url.Trim();
			// A URL made only of '/' and '~', such as "~/" or "/", becomes null and is then
			// handled like a missing return URL.
			return url.Trim('/', '~') == string.Empty ? null : url;
		}
	}
}
