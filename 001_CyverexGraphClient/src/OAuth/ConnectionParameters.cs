using System;
using Microsoft.Identity.Client;
using Cyverex.Graph.Common;
using Cyverex.Graph.Client.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security;

namespace Cyverex.Graph.Client.OAuth
{
    /// <summary>
    /// A set of oAuth connection parameters
    /// </summary>
    public abstract class ConnectionParameters
    {
        /// <summary>
        /// The grant type used
        /// </summary>
        public enum GrantType
        {
            /// <summary>
            /// Authorization Code Grant
            /// </summary>
            AuthorizationCode,
            /// <summary>
            /// Resource Owner Password Credentials Grant
            /// </summary>
            Password,
            /// <summary>
            /// Refresh token grant
            /// </summary>
            RefreshToken,
            /// <summary>
            /// Client credentials grant
            /// </summary>
            ClientCredentials
        }

        /// <summary>
        /// Constructs a new instance of ConnectionParameters.
        /// NOTE: All new connection parameters will be derived from this type.
        /// </summary>
        /// <param name="authProvider">The authentication provider</param>
        /// <param name="type">The grant type</param>
        /// <param name="interactive">Indicates that the connection interacts with a human</param>
        /// <param name="authorityEndpoint">The oauth authority endpoint</param>
        /// <param name="clientId">The client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="clientBuilder">The http client builder</param>
        protected ConnectionParameters(GrantType type, Boolean interactive, Uri authorityEndpoint, String clientId, String[] scope, String authProvider, IHttpClientBuilder clientBuilder)
        {
            // validate arguments
            ExceptionHelper.CheckArgumentNotNull(authorityEndpoint, "authorityEndpoint");
            // An empty client id is rejected as well as a null one.
            ExceptionHelper.CheckArgumentIsFalse(() => String.IsNullOrEmpty(clientId), "clientId");
            // Scope may be empty but not null.
            ExceptionHelper.CheckArgumentNotNull(scope, "scope");
            ExceptionHelper.CheckArgumentNotNull(clientBuilder, "clientBuilder");

            // instance intialization
            this.Type = type;
            this.Interactive = interactive;
            this.Authority = authorityEndpoint;
            this.ClientId = clientId;            
            this.AuthProvider = authProvider;            
            // The scopes are copied, so later changes to the caller's array do not reach this
            // instance.
            this.Scope = new String[scope.Length];
            Array.Copy(scope, 0, this.Scope, 0, this.Scope.Length);
            this.ClientBuilder = clientBuilder;

            // set the client information
            this.ApiClient = "MSAL.Desktop";
            // These client identification values are fixed and do not depend on the caller.
            this.ApiClientVersion = "4.82.1";
            // This reflects the operating system, not the bitness of the running process.
            this.ApiClientCpu = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            this.ApiClientOs = Environment.OSVersion.ToString();
        }

        /// <summary>
        /// The grant type
        /// </summary>
        public GrantType Type { get; private set; }

        /// <summary>
        /// Indicates if the connection parameters interacts with a human.
        /// </summary>
        public Boolean Interactive { get; private set; }

        /// <summary>
        /// The authentication provider of the OAuth connection
        /// </summary>
        public String AuthProvider { get; private set; }

        /// <summary>
        /// The authority endpoint
        /// </summary>
        public Uri Authority { get; private set; }

        /// <summary>
        /// The expiration threshold
        /// </summary>
        public TimeSpan ExpirationThreshold
        {
            get
            {
                // A new instance is returned on every read, always ten minutes.
                return TimeSpan.FromMinutes(10);
            }
        }

        /// <summary>
        /// The application ID
        /// </summary>
        public String ClientId { get; protected set; }

        /// <summary>
        /// Array of scopes being requested
        /// </summary>
        public String[] Scope { get; protected set; }

        /// <summary>
        /// The http client builder to build HTTP clients
        /// </summary>
        public IHttpClientBuilder ClientBuilder { get; private set; }
        
        /// <summary>
        /// The API client ID
        /// </summary>
        public String ApiClient { get; private set; }

        /// <summary>
        /// The API client version
        /// </summary>
        public String ApiClientVersion { get; private set; }

        /// <summary>
        /// The API client CPU
        /// </summary>
        public String ApiClientCpu { get; private set; }

        /// <summary>
        /// The API client operating system
        /// </summary>
        public String ApiClientOs { get; private set; }

        /// <summary>
        /// The retry counter 
        /// </summary>
        public Int32 RetryCount { get; set; }

        /// <summary>
        /// Creates a new instance of InteractiveConnectionParameters
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="clientId">The client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="dontValidateAuthority">True to skip authority validation, false otherwise</param>
        /// <param name="authProvider">The authentication provider</param>
        /// <param name="clientBuilder">The http client builder</param>
        /// <returns>A new instance of an interactive connection parameters</returns>
        public static InteractiveConnectionParameters CreateInteractive(Uri authorityEndpoint, String clientId, String[] scope, Boolean dontValidateAuthority, String authProvider, IHttpClientBuilder clientBuilder)
        {
            // DontValidateAuthority is settable, so it is applied after construction rather than
            // passed to the constructor.
            return new InteractiveConnectionParameters(authorityEndpoint, clientId, scope, authProvider, clientBuilder)
            {
                DontValidateAuthority = dontValidateAuthority
            };
        }

        /// <summary>
        /// Creates a new instance of OidcConnectionParameters
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="authorizeEndpoint">The oidc authorize endpoint</param>
        /// <param name="tokenEndpoint">The oidc token endpoint</param>
        /// <param name="clientId">The OIDC client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="acrValues">The acr values</param>
        /// <param name="clientBuilder">The http client builder</param>
        /// <returns>A new instance of OidcConnectionParameters</returns>
        public static OidcConnectionParameters CreateInteractiveOidc(Uri authorityEndpoint, Uri authorizeEndpoint, Uri tokenEndpoint, String clientId, String[] scope, String acrValues, IHttpClientBuilder clientBuilder)
        {
            return new OidcConnectionParameters(authorityEndpoint, authorizeEndpoint, tokenEndpoint, clientId, scope, acrValues, clientBuilder);
        }

        /// <summary>
        /// Create a new instance of OidcConnectionParameters
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="tokenEndpoint">The oidc token endpoint</param>
        /// <param name="clientId">The OIDC client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="userId">The user id</param>
        /// <param name="password">The pasasword</param>
        /// <param name="clientBuilder">The http client builder</param>
        /// <returns>An instance of OidcConnectionParameters</returns>
        public static OidcConnectionParameters CreateOidcPassword(Uri authorityEndpoint, Uri tokenEndpoint, String clientId, String[] scope, String userId, SecureString password, IHttpClientBuilder clientBuilder)
        {
            return new OidcConnectionParameters(authorityEndpoint, tokenEndpoint, clientId, scope, userId, password, clientBuilder);
        }

        /// <summary>
        /// Creates a new instance of OidcConnectionParameters
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="authorizeEndpoint">The oidc authorize endpoint</param>
        /// <param name="tokenEndpoint">The oidc token endpoint</param>
        /// <param name="clientId">The OIDC client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="clientBuilder">The http client builder</param>
        /// <returns>A new instance of OidcConnectionParameters</returns>
        public static OidcConnectionParameters CreateOidcWindowsIntegrated(Uri authorityEndpoint, Uri authorizeEndpoint, Uri tokenEndpoint, String clientId, String[] scope, IHttpClientBuilder clientBuilder)
        {
            return new OidcConnectionParameters(authorityEndpoint, authorizeEndpoint, tokenEndpoint, clientId, scope, clientBuilder);
        }

        /// <summary>
        /// Creates a new instance of PasswordConnectionParameters
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="clientId">The client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="userId">The azure ad user id</param>
        /// <param name="password">The password</param>
        /// <param name="authProvider">The authentication provider</param>
        /// <param name="clientBuilder">The http client builder</param>
        /// <returns></returns>
        public static PasswordConnectionParameters CreatePassword(Uri authorityEndpoint, String clientId, String[] scope, String userId, SecureString password, String authProvider, IHttpClientBuilder clientBuilder)
        {
            return new PasswordConnectionParameters(authorityEndpoint, clientId, scope, userId, password, authProvider, clientBuilder);
        }

        /// <summary>
        /// Constructs an instance of <see cref="AuthorizationCodeConnectionParameters"/>
        /// </summary>
        /// <param name="authorizeEndpoint">The oauth authorize endpoint</param>
        /// <param name="tokenEndpoint">The oauth token endpoint</param>
        /// <param name="clientId">The oauth client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="authProvider">The authentication provider</param>
        /// <param name="clientBuilder">The http client builder</param>
        /// <returns></returns>
        public static AuthorizationCodeConnectionParameters CreateWindowsIntegratedAuthorizationCode(Uri authorizeEndpoint, Uri tokenEndpoint, String clientId, String[] scope, String authProvider, IHttpClientBuilder clientBuilder)
        {
            // This is the fixed out-of-band redirect uri, so the caller does not supply one.
            return new AuthorizationCodeConnectionParameters(authorizeEndpoint, tokenEndpoint, clientId, scope, "urn:ietf:wg:oauth:2.0:oob", authProvider, clientBuilder);
        }

        /// <summary>
        /// Creates a new instance of CertificateConnectionParameters
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="clientId">The client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="certificate">The certificate</param>
        /// <param name="clientBuilder">The http client builder</param>
        /// <returns>An instance of CertificateConnectionParameters</returns>
        public static CertificateConnectionParameters CreateCertificate(Uri authorityEndpoint, String clientId, String[] scope, X509Certificate2 certificate, IHttpClientBuilder clientBuilder)
        {
            // The certificate is stored as given; this instance does not copy or dispose it.
            return new CertificateConnectionParameters(authorityEndpoint, clientId, scope, certificate, clientBuilder);
        }
    }
}
