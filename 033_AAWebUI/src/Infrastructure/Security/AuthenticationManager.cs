/*
 * Authenticates ASP.NET requests, first from an encrypted forms ticket cookie and then, when
 * integrated authentication is enabled and no authenticated principal was found, from the Windows
 * logon identity. AuthenticateRequest leaves a marker in context.Items under a per-process random
 * key, and PostAuthenticateRequest acts only when that marker is present, issuing cookies on
 * success. EndRequest rewrites plain 401 responses into a 403 or a redirect, and turns the private
 * 450 status set by InitiateWindowsChallenge into 401.2. SignIn and SignOut write or expire the
 * ticket cookie and two last-login cookies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using AAWebUI.Models;

namespace AAWebUI.Infrastructure.Security
{
  internal static class AuthenticationManager
  {
    /// <summary>
    /// Holds the encrypted forms ticket that GetPrincipal(HttpCookie) reads and the ticket-taking
    /// SignIn writes.
    /// </summary>
    internal const string ApplicationCookie = "ApplicationCookie";
    /// <summary>
    /// Marker status set by InitiateWindowsChallenge; EndRequest checks it in the else branch, so
    /// it becomes 401.2 without going through the redirect logic.
    /// </summary>
    internal const int FakeResponseStatusCode = 450;

    /// <summary>
    /// Keys into context.Items, regenerated as lowercase GUID strings on each type initialisation,
    /// so other code is unlikely to reuse them by accident.
    /// </summary>
    private static readonly string RequirePostAuthStep;
    internal static readonly string CheckSession;
    /// <summary>
    /// Holds the integer value of the last AuthenticationFlow, which IsLastLoginWindowsIntegrated
    /// compares against.
    /// </summary>
    private const string LastLoginAuthTypeCookie = "CyverexLT";
    internal const string LastLoginO365UserCookie = "CyverexLL";
    internal const string IsSignedIn = "IsSignedIn";
    /// <summary>
    /// Path suffixes for which GetPrincipal accepts an unauthenticated Windows identity.
    /// </summary>
    private static readonly string[] AnonymousPath = { "ch.js" };

    static AuthenticationManager()
    {
      RequirePostAuthStep = Guid.NewGuid().ToString().ToLower();
      CheckSession = Guid.NewGuid().ToString().ToLower();
    }

    /// <summary>
    /// Errors from decrypting the cookie are logged and swallowed, so a bad cookie leaves the
    /// request anonymous instead of failing it.
    /// </summary>
    internal static void AuthenticateRequest(HttpContext context)
    {
      if (context == null) return;
      IPrincipal principal = null;
      try
      {
        principal = GetPrincipal(context.Request.Cookies[ApplicationCookie]);
      }
      catch (Exception e)
      {
        context.Response?.AppendToLog($"[CyverexError]AuthenticateRequest: {e}");
      }
      if (principal != null)
      {
        context.User = principal;
        context.Items[CheckSession] = 1;
      }
      // Example: with a missing or expired ticket cookie and integrated authentication on, the
      // request is marked for the Windows step.
      if ((principal == null || !principal.Identity.IsAuthenticated) && AppSettings.UseIntegratedAuthentication)
        context.Items[RequirePostAuthStep] = 1;
    }

    internal static void PostAuthenticateRequest(HttpContext context)
    {
      if (context == null) return;
      // Without the marker from AuthenticateRequest this step does nothing.
      if (context.Items[RequirePostAuthStep] == null) return;

      IPrincipal principal = null;
      context.Response?.AppendToLog("[CyverexInfo]TryAuthIdentitiy: " + context.Request.LogonUserIdentity?.Name);

      try
      {
        principal = GetPrincipal(context, context.Request.LogonUserIdentity);
      }
      catch (Exception e)
      {
        context.Response?.AppendToLog($"[CyverexError]PostAuthenticateRequest: {e}");
      }
      if (principal != null)
      {
        context.User = principal;
        // The cast holds because GetPrincipal(HttpContext, WindowsIdentity) returns only
        // CustomPrincipal; this overload records the flow and expires the ticket cookie, so later
        // requests authenticate through Windows again.
        SignIn(context.Response.Cookies, ((CustomPrincipal)context.User).User, context.Request.IsSecureConnection);
      }
    }

    internal static void EndRequest(HttpContext context)
    {
      if (context == null) return;
      // For a 401 other than 401.2, paths ending in "wia" get 403, while AJAX calls and browsers
      // whose last login was integrated keep the 401; every other request is redirected to the
      // landing page.
      if (context.Response.StatusCode == 401 && context.Response.SubStatusCode != 2)
      {
        if (IsWiaRequest(context))
          context.Response.StatusCode = 403;
        else if (!IsAjaxRequest(context.Request) && !IsLastLoginWindowsIntegrated(context.Request))
          RedirectManager.RedirectToAuthenticationLanding(context, true, true);
      }
      else if (context.Response.StatusCode == FakeResponseStatusCode)
      {
        context.Response.StatusCode = 401;
        context.Response.SubStatusCode = 2;
      }
    }

    internal static void InitiateWindowsChallenge(HttpContext context)
    {
      if (context == null) return;
      //  When a 401 or 401.2 is returned, a second web request is send from client and its authorization header has info about NTLM, GSSAPiss, and Negotiate
      //  Then, IIS windows integrated auth module returns appropriate response and includes the same Header as above
      context.Response.StatusCode = FakeResponseStatusCode;      
    }

    internal static bool IsWiaRequest(HttpContext context)
    {
      // The suffix match is case-sensitive on the unescaped path: "/auth/wia" matches, "/auth/WIA"
      // does not.
      var requestPath = context.Request.Url.GetComponents(UriComponents.Path, UriFormat.Unescaped);
      return requestPath.EndsWith("wia");
    }

    internal static void SignIn(HttpCookieCollection cookies, UserInfo userInfo, bool secure)
    {
      if (cookies == null || userInfo == null) return;

      var lastLoginCookie = new HttpCookie(LastLoginAuthTypeCookie, ((int)userInfo.AuthType).ToString());
      lastLoginCookie.Secure = secure;
      cookies.Remove(lastLoginCookie.Name);
      cookies.Add(lastLoginCookie);

      var appCookie = new HttpCookie(ApplicationCookie, string.Empty);
      appCookie.HttpOnly = true;
      appCookie.Secure = secure;
      // The past expiry makes the browser drop any existing ticket cookie.
      appCookie.Expires = DateTime.Now.AddYears(-1);
      cookies.Remove(ApplicationCookie);
      cookies.Add(appCookie);

      ExpireCookie(cookies, LastLoginO365UserCookie,string.Empty, secure);
    }

    /// <summary>
    /// The ticket must be one FormsAuthentication.Decrypt can read back; when persist is false,
    /// both cookies are session cookies and expires is ignored.
    /// </summary>
    internal static void SignIn(HttpContextBase context, UserInfo userInfo, string ticket, bool persist, DateTime expires, bool secure)
    {
      var cookies = context?.Response.Cookies;
      if (cookies == null || userInfo == null) return;

      var lastLoginCookie = new HttpCookie(LastLoginAuthTypeCookie, ((int)userInfo.AuthType).ToString());
      if (persist) lastLoginCookie.Expires = expires;
      lastLoginCookie.Secure = secure;
      cookies.Remove(lastLoginCookie.Name);
      cookies.Add(lastLoginCookie);

      var appCookie = new HttpCookie(ApplicationCookie, ticket);
      appCookie.HttpOnly = true;
      appCookie.Secure = secure;
      if (persist) appCookie.Expires = expires;
      cookies.Remove(appCookie.Name);
      cookies.Add(appCookie);

      // Only this flow keeps the user name, for 30 days; every other flow clears that cookie.
      if (userInfo.AuthType == AuthenticationFlow.Office365)
      {
        var loginCookie = new HttpCookie(LastLoginO365UserCookie, userInfo.UserName);
        loginCookie.Secure = secure;
        loginCookie.HttpOnly = true;
        loginCookie.Expires = DateTime.Now.AddDays(30);
        cookies.Remove(loginCookie.Name);
        cookies.Add(loginCookie);
      }
      else
      {
        ExpireCookie(cookies, LastLoginO365UserCookie, string.Empty, secure);
      }

      // Session can be null, for example in handlers without session state, so the flag is set
      // only when it exists.
      if (context.Session != null)
        context.Session[IsSignedIn] = true;
    }

    internal static void SignOut(HttpCookieCollection cookies, bool secure)
    {
      if (cookies == null) return;
      // The value "-1" is written instead of a flow number.
      ExpireCookie(cookies, LastLoginAuthTypeCookie, "-1", secure);
      ExpireCookie(cookies, LastLoginO365UserCookie, string.Empty, secure);
      ExpireCookie(cookies, ApplicationCookie, string.Empty, secure);
    }

    #region Private
    /// <summary>
    /// Removing before adding leaves a single cookie with that name in the response; a null value
    /// becomes empty.
    /// </summary>
    private static void ExpireCookie(HttpCookieCollection cookies, string name, string value, bool secure)
    {
      var cookie = new HttpCookie(name, value ?? string.Empty);
      cookie.Expires = DateTime.Now.AddYears(-1);
      cookie.Secure = secure;
      cookies.Remove(name);
      cookies.Add(cookie);
    }

    private static IPrincipal GetPrincipal(HttpContext context, WindowsIdentity identity)
    {
      // An unauthenticated identity passes only for anonymous paths such as ch.js.
      if (identity == null || (!identity.IsAuthenticated && !IsAnonymousRequest(context))) return null;
      if (!AuthorizeIdentity(identity)) return null;

      var userInfo = UserInfoHelper.CreateFromIdentity(identity);
      if (userInfo == null) return null;

      // Falls back to "Windows" when the identity reports no authentication type.
      var claimsIdentity = new ClaimsIdentity(identity.Claims, string.IsNullOrWhiteSpace(identity.AuthenticationType) ? "Windows" : identity.AuthenticationType);
      return new CustomPrincipal(claimsIdentity) { User = userInfo };
    }

    private static bool IsAnonymousRequest(HttpContext context)
    {
      var path = HttpContext.Current.Request.Path;
      if (string.IsNullOrWhiteSpace(path)) return false;
      foreach (string p in AnonymousPath)
      {
        // The match is case-insensitive: "/scripts/CH.JS" counts as anonymous.
        if (path.EndsWith(p, StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
      }
      return false;
    }

    private static IPrincipal GetPrincipal(HttpCookie authCookie)
    {
      if (authCookie == null || authCookie.Value == null) return null;
      IPrincipal principal = null;
      try
      {
        // Decrypt the authentication ticket to get authenticated user details that were stored on the ticket at the time of login
        var authTicket = FormsAuthentication.Decrypt(authCookie.Value);
        // An expired or null ticket, or unreadable user data, yields a null principal, not an
        // exception.
        if (authTicket == null || authTicket.Expired) return principal;
        var userInfo = UserInfoHelper.CreateFromString(authTicket.UserData);
        if (userInfo == null) return principal;
        var identity = new GenericIdentity(authTicket.Name, "Forms");
        principal = new CustomPrincipal(identity) { User = userInfo };
      }
      catch (Exception e)
      {
        Trace.TraceWarning("Error: {0}", e);
        // Rethrown after tracing, so AuthenticateRequest also logs it to the response log.
        throw;
      }
      return principal;
    }

    private static bool AuthorizeIdentity(WindowsIdentity identity)
    {
      return true;
    }

    private static bool IsAjaxRequest(HttpRequest request)
    {
      // The request indexer searches query string, form, cookies and server variables; headers are
      // checked separately after it.
      var requestedWith = request["X-Requested-With"];
      if (string.Equals("XMLHttpRequest", requestedWith, StringComparison.OrdinalIgnoreCase)) return true;
      requestedWith = request.Headers["X-Requested-With"];
      return string.Equals("XMLHttpRequest", requestedWith, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLastLoginWindowsIntegrated(HttpRequest request)
    {
      var authCookie = request.Cookies[LastLoginAuthTypeCookie];
      // The cookie string is compared with the enum's integer rendered as text.
      return authCookie != null && authCookie.Value == ((int)AuthenticationFlow.WindowsIntegrated).ToString();
    }
    #endregion Private
  }
}
