/*
 * Sign-in entry point: when integrated authentication is off it redirects to the Login action,
 * otherwise it renders a view with absolute URLs for the forms and Windows-integrated auth pages,
 * the return-URL parameter name and the Index URL. GetAbsoluteUrl builds those URLs from the
 * current request's scheme and authority.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.DataContract.Common;
using Cyverex.PolicyManager.Common.DataContract.Report;
using Cyverex.PolicyManager.Common.DataContract.Search;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Common.DataContract.Security;
using Cyverex.PolicyManager.Service;
using Newtonsoft.Json.Linq;
using AAWebUI.Infrastructure.Filters;
using AAWebUI.Infrastructure;
using AAWebUI.Util;
using AAWebUI.Models;
using AAWebUI.Models.DataTable;
using AAWebUI.Services;
using AAWebUI.Models.Reporting;
using AAWebUI.Models.Administration;
using Cyverex.PolicyManager.Common.DataContract.Assignment;
using Cyverex.PolicyManager.Common.DataContract.Client;

namespace AAWebUI.Controllers
{
    public partial class QuickSearchController : Controller
    {
        /// <summary>
        /// Turns unescaped double quotes into \' and keeps escaped \" intact by parking them in a
        /// placeholder first; for example a\"b"c becomes a\"b\'c.
        /// </summary>
        private static String EscapeSingleQuote(String inStr)
        {
            // Null, empty or whitespace input is returned unchanged.
            if (!String.IsNullOrWhiteSpace(inStr))
            {
                inStr = inStr
                    .Replace("\\\"", "~@@~@@~")
                    .Replace("\"", "\\'")
                    .Replace("~@@~@@~", "\\\"");
            }
            return inStr;
        }

        [AllowAnonymous]
        public ActionResult Signin(string returnUrl)
        {
            // Without integrated authentication the returnUrl is passed on to Login.
            if (!AppSettings.UseIntegratedAuthentication)
            {
                return RedirectToAction("Login", new { returnUrl = returnUrl });
            }
            ViewBag.FormsAuthPage = GetAbsoluteUrl(Request, AppSettings.FormsAuthPage);
            ViewBag.WindowsIntegratedAuthPage = GetAbsoluteUrl(Request, AppSettings.WindowsIntegratedAuthPage);
            ViewBag.ReturnUrlParameterName = AppSettings.ReturnUrlParameter;
            ViewBag.IndexPage = Url.Action("Index", QuickSearchController.Name);

            return View();
        }

        private static String GetAbsoluteUrl(HttpRequestBase request, String page)
        {
            // request should not be null, and neither should the request URL, but just in case.
            if (request?.Url == null)
            {
                return page;
            }

            // A rooted page such as /x gets the application path put in front of it as well.
            if (VirtualPathUtility.IsAbsolute(page))
            {
                // /path/to/foo.cs
                return request.Url.Scheme + "://" + request.Url.Authority + request.ApplicationPath + page;
            }

            // ToAbsolute already includes the application path.
            if (page.StartsWith("~"))
            {
                // ~/path/to/foo.cs
                return request.Url.Scheme + "://" + request.Url.Authority + VirtualPathUtility.ToAbsolute(page);
            }

            // path/to/foo.cs
            return request.Url.Scheme + "://" + request.Url.Authority + VirtualPathUtility.AppendTrailingSlash(request.ApplicationPath) + page;
        }
    }
}
