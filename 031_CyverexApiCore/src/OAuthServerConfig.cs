 /*
  * Derives the OAuth issuer, path and absolute endpoint strings from an authority and a version in
  * the constructor; the two Initialize methods then optionally turn on Windows and O365 sign-in.
  * Both arguments must be non-null. The O365 setup builds its callback from Authority, so it
  * relies on the constructor having set it. Most properties have private setters and change only
  * through these calls; O365TenantId and the AlternateEndpoints list are the exceptions.
  */
 using Cyverex.Graph.Common;
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Security.Principal;
 
 namespace Cyverex.Api.Core {

  public sealed class OAuthServerConfig {
   public OAuthServerConfig(
    string authority,
    string version,
    bool allowInsecureHttp)
   {
    ExceptionHelper.CheckArgumentNotNull(authority, "authority");
    ExceptionHelper.CheckArgumentNotNull(version, "version");

    // A non-blank version gains a leading slash if it lacks one, so "v1" and "/v1" both give "/v1"
    // and AuthorizePath "/oauth2/v1/authorize"; an empty or whitespace version gives "" and
    // "/oauth2/authorize".
    string authEndpoint = !string.IsNullOrWhiteSpace(version) ?
     version.StartsWith("/") ? version : "/" + version : string.Empty;

    Authority = authority;
    Issuer = authority + authEndpoint;
    AuthorizePath = "/oauth2" + authEndpoint + "/authorize";
    TokenPath = "/oauth2" + authEndpoint + "/token";
    LogoutPath = "/oauth2" + authEndpoint + "/logout";
    AuthorizeEndpoint = authority + AuthorizePath;
    TokenEndpoint = authority + TokenPath;
    LogoutEndpoint = authority + LogoutPath;
    AllowInsecureHttp = allowInsecureHttp;
   }

   public void InitializeWinAuth(string winAuthEndpoint) {
    ExceptionHelper.CheckArgumentNotNull(winAuthEndpoint, "winAuthEndpoint");

    WinAuthEnabled = true;
    WinAuthEndpoint = winAuthEndpoint;
   }

   public void InitializeO365Auth(
    string tenantId,
    string authUrl,
    string meEndpoint,
    IEnumerable<string> msScopes,
    TimeSpan backChannelTimeout)
   {
    ExceptionHelper.CheckArgumentNotNull(tenantId, "tenantId");
    ExceptionHelper.CheckArgumentNotNull(authUrl, "authUrl");
    ExceptionHelper.CheckArgumentNotNull(msScopes, "msScopes");

    O365AuthEnabled = true;
    // The callback endpoint is the authority plus the fixed "/signin-microsoft" path.
    MsCallbackEndpoint = Authority + MsCallbackPath;
    O365TenantId = tenantId;
    Uri authBase = new Uri(authUrl);
    // Both endpoints share the authUrl base and the tenant id and differ only in the final
    // authorize or token segment.
    O365AuthorizeEndpoint = authBase.AppendPath(tenantId + "/oauth2/v2.0/authorize").ToString();
    O365TokenEndpoint = authBase.AppendPath(tenantId + "/oauth2/v2.0/token").ToString();
    O365UserInformationEndpoint = meEndpoint;
    // ToArray copies the scopes, so later changes to the caller's sequence do not affect this
    // config.
    MsAuthScopes = msScopes.ToArray();
    O365BackChannelTimeout = backChannelTimeout;
   }

   public string Authority {
    get;
    private set;
   }

   public string Issuer {
    get;
    private set;
   }

   public string AuthorizePath {
    get;
    private set;
   }

   public string TokenPath {
    get;
    private set;
   }

   public string LogoutPath {
    get;
    private set;
   }

   public string AuthorizeEndpoint {
    get;
    private set;
   }

   public string TokenEndpoint {
    get;
    private set;
   }

   public string LogoutEndpoint {
    get;
    private set;
   }

   public List<string> AlternateEndpoints {
    get {
     return _alternateEndpoints;
    }
   }

   public bool AllowInsecureHttp {
    get;
    private set;
   }

   public bool WinAuthEnabled {
    get;
    private set;
   }

   public string WinAuthEndpoint {
    get;
    private set;
   }

   public string MsCallbackEndpoint {
    get;
    private set;
   }

   public string MsCallbackPath {
    get { return "/signin-microsoft"; }
   }

   public bool O365AuthEnabled {
    get;
    private set;
   }

   public string O365TenantId {
    get;
    set;
   }

   public string O365AuthorizeEndpoint {
    get;
    private set;
   }

   public string O365TokenEndpoint {
    get;
    private set;
   }

   public string O365UserInformationEndpoint {
    get;
    private set;
   }

   public string[] MsAuthScopes {
    get;
    private set;
   }

   public TimeSpan O365BackChannelTimeout {
    get;
    private set;
   }

   private readonly List<string> _alternateEndpoints = new List<string>();
  }
 }
