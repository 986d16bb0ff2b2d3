/*
 * Handles the authenticate endpoint. An already authenticated user gets a web login record written
 * under impersonation. For a WIA request the response then ends; otherwise the user is redirected
 * through RedirectManager. An unauthenticated user is refused with 403 on a WIA request or sent to
 * the forms login page. When integrated authentication is on, a Windows challenge is started
 * instead.
 */
using System;
using System.Web;
using AAWebUI.Models;
using AAWebUI.Infrastructure.Security;

namespace AAWebUI.Infrastructure.Handlers
{
  public sealed class AuthenticationHandler : IHttpHandler
  {
    public bool IsReusable => true;

    public void ProcessRequest(HttpContext context)
    {
      var logonIntegrated = AppSettings.UseIntegratedAuthentication;
      bool isWia = AuthenticationManager.IsWiaRequest(context);
      
      if (context.User.Identity.IsAuthenticated)
      {
        AddWebLoginRecord(context);
        // Response.End stops the request by aborting the thread, so the redirect below runs only
        // for non-WIA requests.
        if (isWia) context.Response.End();
        RedirectManager.RedirectToRedirectUrl(context, true, new[] { "/Authenticate" });
      }
      else
      {
        if (!logonIntegrated)
        {
          if (isWia)
          {
            context.Response.StatusCode = 403;
            context.Response.End();
          }
          else RedirectManager.RedirectToAuthenticationForms(context, true);
        }
        else
        {
          AuthenticationManager.InitiateWindowsChallenge(context);
        }
      }
    }

    #region Private
    private static void AddWebLoginRecord(HttpContext context)
    {
      if (context?.Request?.LogonUserIdentity == null) return;
      try
      {
        // Passing true for donotDispose leaves the request's own LogonUserIdentity undisposed
        // after impersonation.
        using (var web = new WebWindowsIdentity(HttpContext.Current.Request.LogonUserIdentity, true))
        {
          using (web.Impersonate())
          {
            try
            {
              var comms = CommunicationMgr.GetCommunicationManager(true);
              comms.AddWebLoginRecord();
            }
            catch (Exception e)
            {
              context.Response.AppendToLog($"[CyverexError]Authenticate-AddWebLoginRecord: {e.Message}");
            }
          }
        }
      }
      catch (Exception e)
      {
        context.Response.AppendToLog($"[CyverexError]Authenticate-AddWebLoginRecord-Impersonate: {e.Message}");
      }
    }
    #endregion Private
  }
}
