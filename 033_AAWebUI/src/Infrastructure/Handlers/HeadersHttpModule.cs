/*
 * Strips the Server, X-Powered-By and ASP.NET version headers from every response just before the
 * headers are sent. On HTTPS requests it also adds Strict-Transport-Security with a max-age of
 * 31536000 seconds, 365 days. It skips that header when earlier code already set it under any
 * casing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace AAWebUI.Infrastructure.Handlers
{
  internal sealed class HeadersHttpModule : IHttpModule
  {
    public void Dispose()
    {
    }

    public void Init(HttpApplication context)
    {
      context.PreSendRequestHeaders += OnPreSendRequestHeaders;
    }

    private void OnPreSendRequestHeaders(object sender, EventArgs e)
    {
      HttpContext.Current.Response.Headers.Remove("Server");
      HttpContext.Current.Response.Headers.Remove("X-Powered-By");
      HttpContext.Current.Response.Headers.Remove("X-AspNet-Version");
      HttpContext.Current.Response.Headers.Remove("X-AspNetMvc-Version");
      if (HttpContext.Current.Request.IsSecureConnection && HttpContext.Current.Response.Headers.AllKeys.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a, "Strict-Transport-Security")) == null)
      {
        HttpContext.Current.Response.Headers.Add("Strict-Transport-Security", "max-age=31536000");
      }
    }
  }
}
