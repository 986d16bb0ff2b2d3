/*
 * Blocks unauthenticated calls to API endpoints when integrated authentication is off. After
 * authorization, a request whose path ends with one of ApiPath's suffixes, compared
 * case-insensitively, gets a 403 and the response ends if its user isn't authenticated.
 */
using System;
using System.Web;

namespace AAWebUI.Infrastructure.Handlers
{
  internal sealed class ApiAuthModule : IHttpModule
  {
    private static readonly string[] ApiPath =  {"/execute", "/results", "/GetChangeHistory", "/CheckAsyncOp"};

    public void Dispose()
    {
    }

    public void Init(HttpApplication context)
    {
      context.PostAuthorizeRequest += Context_PostAuthorizeRequest;
    }

    private void Context_PostAuthorizeRequest(object sender, EventArgs e)
    {
      if (IsApiPath())
      {
        if (!AppSettings.UseIntegratedAuthentication &&
            !HttpContext.Current.User.Identity.IsAuthenticated)
        {
          HttpContext.Current.Response.StatusCode = 403;
          HttpContext.Current.Response.End();
        }
      }
    }

    internal static bool IsApiPath()
    {
      var path = HttpContext.Current.Request.Path;
      if (string.IsNullOrWhiteSpace(path)) return false;
      foreach (string p in ApiPath)
      {
        // Suffix matching means "/anything/Execute" counts as an API path, whatever precedes it.
        if (path.EndsWith(p, StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
      }
      return false;
    }
  }
}
