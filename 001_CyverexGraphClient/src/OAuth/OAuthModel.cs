using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OAuth
{
    /// <summary>
    /// Models an OAuth authorization code request
    /// </summary>
    public sealed class AuthorizationCodeConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// Constructs a new instance of <see cref="AuthorizationCodeConnectionParameters"/>
        /// </summary>
        /// <param name="authorizeEndpoint">The authorize endpoint</param>
        /// <param name="tokenEndpoint">The endpoint</param>
        /// <param name="clientId">The client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="redirectUri">The redirect endpoint</param>
        /// <param name="authProvider">The authentication provider</param>
        /// <param name="clientBuilder">The http client builder</param>
        public AuthorizationCodeConnectionParameters(Uri authorizeEndpoint, Uri tokenEndpoint, string clientId, string[] scope, string redirectUri, string authProvider, IHttpClientBuilder clientBuilder)
            : base(GrantType.AuthorizationCode, false, tokenEndpoint, clientId, scope, authProvider, clientBuilder)
        {
            // validate arguments
            ExceptionHelper.CheckArgumentNotNull(authorizeEndpoint, "authorizeEndpoint");
            // Only the redirect uri and authorize endpoint are checked here; the token endpoint,
            // client id, scope and builder are checked by the base constructor.
            ExceptionHelper.CheckArgumentNotNull(redirectUri, "redirectUri");

            // set properties
            this.AuthorizeEndpoint = authorizeEndpoint;
            // Code stays null on this path; it is set only by the constructor that takes a code.
            this.RedirectUri = redirectUri;
        }

        /// <summary>
        /// Constructs a new instance of <see cref="AuthorizationCodeConnectionParameters"/>
        /// </summary>
        /// <param name="tokenEndpoint">The endpoint</param>
        /// <param name="clientId">The client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="redirectUri">The redirect endpoint</param>
        /// <param name="authProvider">The authentication provider</param>
        /// <param name="code">The authorization code</param>
        /// <param name="clientBuilder">The http client builder</param>
        public AuthorizationCodeConnectionParameters(Uri tokenEndpoint, string clientId, string[] scope, string redirectUri, string authProvider, string code, IHttpClientBuilder clientBuilder)
            : base(GrantType.AuthorizationCode, false, tokenEndpoint, clientId, scope, authProvider, clientBuilder)
        {
            // validate arguments
            ExceptionHelper.CheckArgumentNotNull(redirectUri, "redirectUri");
            // On this path AuthorizeEndpoint stays null, because the code has already been
            // obtained.
            ExceptionHelper.CheckArgumentNotNull(code, "code");

            // set properties
            this.RedirectUri = redirectUri;
            this.Code = code;
        }

        /// <summary>
        /// The redirect uri
        /// </summary>
        public String RedirectUri { get; private set; }

        /// <summary>
        /// The authorize endpoint
        /// </summary>
        public Uri AuthorizeEndpoint { get; private set; }

        /// <summary>
        /// The authorization code
        /// </summary>
        public String Code { get; private set; }
    }

    /// <summary>
    /// Models interactive connection parameters
    /// </summary>
    public sealed class InteractiveConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// Constructs a new instance of <see cref="InteractiveConnectionParameters"/>
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="clientId">The azure ad app id</param>
        /// <param name="scope">The scope</param>
        /// <param name="authProvider">The authentication provider</param>
        /// <param name="clientBuilder">The http client builder</param>
        public InteractiveConnectionParameters(Uri authorityEndpoint, String clientId, String[] scope, String authProvider, IHttpClientBuilder clientBuilder)
            : base(GrantType.AuthorizationCode, true, authorityEndpoint, clientId, scope, authProvider, clientBuilder)
        {
            // MSAL expects the resource in the given scope to have a trailing slash; therefore we remove the - slash includingly - appended .default
            this.Scope = GraphScope.RemoveDefaultScope(this.Scope);
        }

        /// <summary>
        /// Indicated whether to validate the authority or not.
        /// Should only be used in No-PII environments.
        /// </summary>
        public Boolean DontValidateAuthority { get; set; }
    }

    /// <summary>
    /// Models an OpenId Connect request
    /// </summary>
    public sealed class OidcConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// Constructs a new instance of <see cref="OidcConnectionParameters"/>
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="authorizeEndpoint">The oidc authorize endpoint</param>
        /// <param name="tokenEndpoint">The oidc token endpoint</param>
        /// <param name="clientId">The OIDC client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="acrValues">The acr values</param>
        /// <param name="clientBuilder">The http client builder</param>
        internal OidcConnectionParameters(Uri authorityEndpoint, Uri authorizeEndpoint, Uri tokenEndpoint, String clientId, String[] scope, String acrValues, IHttpClientBuilder clientBuilder)
            : base(GrantType.AuthorizationCode, true, authorityEndpoint, clientId, scope, null, clientBuilder)
        {
            // validate parameters
            ExceptionHelper.CheckArgumentNotNull(authorizeEndpoint, nameof(authorizeEndpoint));
            ExceptionHelper.CheckArgumentNotNull(tokenEndpoint, nameof(tokenEndpoint));

            // set properties
            this.AuthorizeEndpoint = authorizeEndpoint;
            this.TokenEndpoint = tokenEndpoint;
            // AcrValues may be null here; only the Windows-integrated constructor sets a fixed
            // value.
            this.Flow = OidcFlow.Interactive;
            this.AcrValues = acrValues;
        }

        /// <summary>
        /// Constructs a new instance of <see cref="OidcConnectionParameters"/>
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="tokenEndpoint">The oidc token endpoint</param>
        /// <param name="clientId">The OIDC client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="userId">The user id</param>
        /// <param name="password">The password</param>
        /// <param name="clientBuilder">The http client builder</param>
        internal OidcConnectionParameters(Uri authorityEndpoint, Uri tokenEndpoint, String clientId, String[] scope, String userId, SecureString password, IHttpClientBuilder clientBuilder)
            : base(GrantType.Password, false, authorityEndpoint, clientId, scope, null, clientBuilder)
        {
            // validate parameters
            ExceptionHelper.CheckArgumentNotNull(tokenEndpoint, nameof(tokenEndpoint));
            // AuthorizeEndpoint stays null on the password flow, and so does AcrValues.
            ExceptionHelper.CheckArgumentNotNull(userId, nameof(userId));
            ExceptionHelper.CheckArgumentNotNull(password, nameof(password));

            // set properties
            this.Flow = OidcFlow.Password;
            this.TokenEndpoint = tokenEndpoint;
            this.UserId = userId;
            this.UserPassword = password;
        }

        /// <summary>
        /// Constructs a new instance of <see cref="OidcConnectionParameters"/> 
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="authorizeEndpoint">The oidc authorize endpoint</param>
        /// <param name="tokenEndpoint">The oidc token endpoint</param>
        /// <param name="clientId">The OIDC client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="clientBuilder">The http client builder</param>
        internal OidcConnectionParameters(Uri authorityEndpoint, Uri authorizeEndpoint, Uri tokenEndpoint, String clientId, String[] scope, IHttpClientBuilder clientBuilder)
            : base(GrantType.AuthorizationCode, true, authorityEndpoint, clientId, scope, null, clientBuilder)
        {
            // validate parameters
            ExceptionHelper.CheckArgumentNotNull(authorizeEndpoint, nameof(authorizeEndpoint));
            ExceptionHelper.CheckArgumentNotNull(tokenEndpoint, nameof(tokenEndpoint));

            // set properties
            this.AuthorizeEndpoint = authorizeEndpoint;
            this.TokenEndpoint = tokenEndpoint;
            this.Flow = OidcFlow.WindowsIntegrated;
            // This fixed acr value is what distinguishes the Windows-integrated flow from the
            // plain interactive one.
            this.AcrValues = "idp:Windows";
        }

        /// <summary>
        /// The oidc flow
        /// </summary>
        public OidcFlow Flow { get; }

        /// <summary>
        /// The OIDC authorize endpoint
        /// </summary>
        public Uri AuthorizeEndpoint { get; }

        /// <summary>
        /// The OIDC token endpoint
        /// </summary>
        public Uri TokenEndpoint { get; }

        /// <summary>
        /// The OIDC acr value
        /// </summary>
        public String AcrValues { get; }

        /// <summary>
        /// User id can be used instead of username.
        /// </summary>
        public String UserId { get; }

        /// <summary>
        /// Password to be used along with username.
        /// </summary>
        public SecureString UserPassword { get; }
        
        /// <summary>
        /// Indicates whether to use the authentication broker or not.
        /// If the property is not set then it nulls back to the default.
        /// </summary>
        public Boolean? UseBroker { get; set; }
    }

    /// <summary>
    /// Models certificate connection parameters
    /// </summary>
    public sealed class CertificateConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// Constructs a new instance of <see cref="CertificateConnectionParameters"/>
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint</param>
        /// <param name="clientId">The azure ad application id</param>
        /// <param name="scope">The scope</param>
        /// <param name="certificate">The certificate</param>
        /// <param name="clientBuilder">The http client builder</param>
        internal CertificateConnectionParameters(Uri authorityEndpoint, String clientId, String[] scope, X509Certificate2 certificate, IHttpClientBuilder clientBuilder)
            : base(GrantType.ClientCredentials, false, authorityEndpoint, clientId, scope, null, clientBuilder)
        {
            // validate parameters
            ExceptionHelper.CheckArgumentNotNull(certificate, nameof(certificate));

            // save state
            this.Certificate = certificate;
        }

        /// <summary>
        /// The X509 certificate
        /// </summary>
        public X509Certificate2 Certificate { get; }
    }
}
