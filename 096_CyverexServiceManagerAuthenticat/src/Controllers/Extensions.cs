/*
 * Provides a helper that lets a controller render a loading view which passes a redirect URL to
 * the page, instead of sending an HTTP redirect.
 */
using Microsoft.AspNetCore.Mvc;

namespace Cyverex.ServiceManager.Authentication.Controllers;

public static class Extensions
{
    public static IActionResult LoadingPage(this Controller controller, string viewName, string redirectUri)
    {
        controller.HttpContext.Response.StatusCode = 200;
        // The status is forced to 200 and Location is blanked, so the browser renders the view
        // rather than following a redirect header.
        controller.HttpContext.Response.Headers["Location"] = "";

        return controller.View(viewName, new RedirectViewModel
        {
            RedirectUrl = redirectUri.Replace("&", "\\u0026")
        });
    }
}
