using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Common;

namespace Cyverex.Api.Core.Contracts
{
    /// <summary>
    /// Cyverex OAuth server configuration info.
    /// </summary>
    public sealed class OAuthServerConfig
    {
        private readonly List<string> _alternateEndpoints = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="OAuthServerConfig"/> class.
        /// </summary>
        /// <param name="authority">Url to the authority</param>
        /// <param name="version">Version string</param>
        /// <param name="allowInsecureHttp">Allow insecure http</param>
        public OAuthServerConfig(string authority, string version, bool allowInsecureHttp)
        {
            // Null is rejected but an empty or whitespace version is allowed and just drops the
            // version segment from every path.
            ExceptionHelper.CheckArgumentNotNull(authority, "authority");
            ExceptionHelper.CheckArgumentNotNull(version, "version");

            string suffix = string.IsNullOrWhiteSpace(version)
                ? string.Empty
                : (version.StartsWith("/") ? version : "/" + version);

            Authority = authority;
            Issuer = authority + suffix;
            AuthorizePath = "/common/oauth2" + suffix + "/authorize";
            TokenPath = "/common/oauth2" + suffix + "/token";
            LogoutPath = "/common/oauth2" + suffix + "/logout";
            // Full endpoints are plain string concatenation, so an authority ending in a slash
            // yields a double slash before "common".
            AuthorizeEndpoint = authority + AuthorizePath;
            TokenEndpoint = authority + TokenPath;
            LogoutEndpoint = authority + LogoutPath;
            AllowInsecureHttp = allowInsecureHttp;
        }

        /// <summary>
        /// Initializes WIN.
        /// </summary>
        /// <param name="winAuthEndpoint">The win authentication endpoint.</param>
        public void InitializeWinAuth(string winAuthEndpoint)
        {
            ExceptionHelper.CheckArgumentNotNull(winAuthEndpoint, "winAuthEndpoint");

            // The enabled flag and endpoint are only set here; before this call WinAuthEndpoint is
            // null and WinAuthEnabled is false.
            WinAuthEnabled = true;
            WinAuthEndpoint = winAuthEndpoint;
        }

        /// <summary>
        /// Initializes O365 authorization.
        /// </summary>
        /// <param name="tenantId">Tennant Id</param>
        /// <param name="authUrl">Authorization url</param>
        /// <param name="meEndpoint">Users endpoint</param>
        /// <param name="msScopes">Requested scopes for requests.</param>
        /// <param name="backChannelTimeout">Backchannel timeout</param>
        public void InitializeO365Auth(string tenantId, string authUrl, string meEndpoint, IEnumerable<string> msScopes, TimeSpan backChannelTimeout)
        {
            ExceptionHelper.CheckArgumentNotNull(tenantId, "tenantId");
            ExceptionHelper.CheckArgumentNotNull(authUrl, "authUrl");
            ExceptionHelper.CheckArgumentNotNull(msScopes, "msScopes");

            O365AuthEnabled = true;

            // Built from Authority set by the constructor, so this always points at
            // "/signin-microsoft" under the server's own authority.
            MsCallbackEndpoint = Authority + MsCallbackPath;

            O365TenantId = tenantId;
            // Throws UriFormatException if authUrl is not an absolute URI; by then O365AuthEnabled
            // and the callback endpoint have already been set.
            var authLocation = new Uri(authUrl);
            // Tenant id becomes the first path segment under the auth URL, giving
            // ".../{tenant}/oauth2/v2.0/authorize" and the matching token path below.
            O365AuthorizeEndpoint = authLocation.AppendPath(tenantId + "/oauth2/v2.0/authorize").ToString();
            O365TokenEndpoint = authLocation.AppendPath(tenantId + "/oauth2/v2.0/token").ToString();
            // meEndpoint is not null-checked, so the user information endpoint may end up null.
            O365UserInformationEndpoint = meEndpoint;

            // Copied to an array so later changes to the caller's sequence do not affect the
            // configured scopes.
            MsAuthScopes = msScopes.ToArray();
            O365BackChannelTimeout = backChannelTimeout;
        }

        /// <summary>
        /// URL to the authority
        /// </summary>
        public string Authority { get; private set; }

        /// <summary>
        /// OAuth mapping to the authority
        /// </summary>
        public string Issuer { get; private set; }

        /// <summary>
        /// OAuth path to the authorize endpoint
        /// </summary>
        public string AuthorizePath { get; private set; }

        /// <summary>
        /// OAuth path to the authorize endpoint
        /// </summary>
        public string TokenPath { get; private set; }

        /// <summary>
        /// OAuth path to the logout endpoint
        /// </summary>
        public string LogoutPath { get; private set; }

        /// <summary>
        /// Full url to the authorize endpoint
        /// </summary>
        public string AuthorizeEndpoint { get; private set; }

        /// <summary>
        /// Full url to the token endpoint
        /// </summary>
        public string TokenEndpoint { get; private set; }

        /// <summary>
        /// Full URL to the logout endpoint
        /// </summary>
        public string LogoutEndpoint { get; private set; }

        /// <summary>
        /// Gets the alternate endpoints.
        /// </summary>
        public List<string> AlternateEndpoints
        {
            get { return _alternateEndpoints; }
        }

        /// <summary>
        /// Gets a value indicating whether [allow insecure HTTP].
        /// </summary>
        public bool AllowInsecureHttp { get; private set; }

        #region Win Auth

        /// <summary>
        /// Indicates if WIN auth is enabled
        /// </summary>
        public bool WinAuthEnabled { get; private set; }

        /// <summary>
        /// Win auth endpoint to get the client windows credentials
        /// </summary>
        public string WinAuthEndpoint { get; private set; }

        #endregion Win Auth

        #region O365 Auth
        /// <summary>
        /// Indicates if O365 auth is enabled
        /// </summary>
        public bool O365AuthEnabled { get; private set; }

        /// <summary>
        /// Application O365 Tenant Id
        /// </summary>
        public string O365TenantId { get; set; }

        /// <summary>
        /// O365 authorize endpoint url
        /// </summary>
        public string O365AuthorizeEndpoint { get; private set; }

        /// <summary>
        /// O365 location of the token endpoint
        /// </summary>
        public string O365TokenEndpoint { get; private set; }

        /// <summary>
        /// User callback Url to the Server
        /// </summary>
        public string MsCallbackEndpoint { get; private set; }

        /// <summary>
        /// MS callback path in the server
        /// </summary>
        public string MsCallbackPath { get { return "/signin-microsoft"; } }

        /// <summary>
        /// O365 user API endpoint
        /// </summary>
        public string O365UserInformationEndpoint { get; private set; }

        /// <summary>
        /// Microsoft scopes required when the application(Cyverex or a client app) is requesting the authorization
        /// </summary>
        public string[] MsAuthScopes { get; private set; }

        /// <summary>
        /// Timeout for backchannel.
        /// </summary>
        public TimeSpan O365BackChannelTimeout { get; private set; }
        #endregion O365 Auth

    }
}
