using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Common;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Authorization
{
    /// <summary>
    /// Base class for all flows which need an authorization code.
    /// Child classes are only responsible for authorization code acquisition.
    /// </summary>
    internal abstract class AuthorizationCodeGrantFlowBase : GrantFlow
    {
        /// <summary>
        /// Implemented by derived classes to provide the logic for acquiring authorization code.
        /// </summary>
        protected abstract Task<string> GetAuthorizationCodeAsync();

        /// <summary>
        /// Initializes an instance of the <see cref="AuthorizationCodeGrantFlowBase"/> class.
        /// </summary>
        /// <param name="parameters">An AuthorizationCodeGrantFlowParameters object instance.</param>
        internal AuthorizationCodeGrantFlowBase(AuthorizationCodeGrantFlowParameters parameters)
            : base(parameters)
        { }

        /// <inheritdoc />
        protected sealed override void BuildTokenRequest(OAuthRequest tokenRequest)
        {
            // The base call adds headers, client_id and scope first, so all grant types share
            // those fields.
            base.BuildTokenRequest(tokenRequest);

            // The redirect_uri must equal the one used when the code was obtained, or the token
            // endpoint rejects the exchange.
            tokenRequest.Body.Add("redirect_uri", (GrantFlowParameters as AuthorizationCodeGrantFlowParameters).RedirectUrl);
            tokenRequest.Body.Add("grant_type", "authorization_code");

            // The code is fetched synchronously here because BuildTokenRequest is not async; this
            // blocks the calling thread until the code arrives.
            string authorizationCode = Task.Run(() => GetAuthorizationCodeAsync()).ConfigureAwait(false).GetAwaiter().GetResult();
            tokenRequest.Body.Add("code", authorizationCode);
        }
    }

    /// <summary>
    /// Grant flow with a pre-acquired authorization code.
    /// </summary>
    internal sealed class ExplicitAuthorizationCodeGrantFlow : AuthorizationCodeGrantFlowBase
    {
        /// <summary>
        /// Initializes an instance of the <see cref="ExplicitAuthorizationCodeGrantFlow"/> class.
        /// </summary>
        /// <param name="parameters">An AuthorizationCodeGrantFlowParameters object instance.</param>
        public ExplicitAuthorizationCodeGrantFlow(AuthorizationCodeGrantFlowParameters parameters)
            : base(parameters)
        {
            // Explicit mode requires a non-empty code.
            ExceptionHelper.CheckArgumentIsFalse(string.IsNullOrEmpty(parameters.Code), "Code");
        }

        /// <inheritdoc />
        protected override Task<string> GetAuthorizationCodeAsync()
        {
            // The code is passed on as given, without checking its format.
            return Task.FromResult((GrantFlowParameters as AuthorizationCodeGrantFlowParameters).Code);
        }
    }

    /// <summary>
    /// Grant flow for obtaining authorization code by sending a request to the authorize
    /// endpoint with the default network credential and extracting it from the redirect.
    /// </summary>
    internal sealed class WindowsIntegratedAuthorizationCodeGrantFlow : AuthorizationCodeGrantFlowBase
    {
        /// <summary>
        /// Initializes an instance of the <see cref="WindowsIntegratedAuthorizationCodeGrantFlow"/> class.
        /// </summary>
        /// <param name="parameters">An AuthorizationCodeGrantFlowParameters object instance.</param>
        public WindowsIntegratedAuthorizationCodeGrantFlow(AuthorizationCodeGrantFlowParameters parameters)
            : base(parameters)
        {
            // The redirect URL is required even though the authorize request below does not send
            // it; it is still needed for the token exchange.
            ExceptionHelper.CheckArgumentIsFalse(string.IsNullOrWhiteSpace(parameters.RedirectUrl), "RedirectUrl");
        }

        /// <inheritdoc />
        protected override async Task<string> GetAuthorizationCodeAsync()
        {
            AuthorizationCodeGrantFlowParameters parameters = (AuthorizationCodeGrantFlowParameters)GrantFlowParameters;

            // Build URI for authorize endpoint.
            var authorizationRequest = new OAuthRequest { Authority = parameters.AuthorizeEndpoint };
            authorizationRequest.Query.Add("client_id", GrantFlowParameters.ClientId);
            authorizationRequest.Query.Add("scope", string.Join(" ", GrantFlowParameters.Scope));
            // The indexer is used so that any response_type already present is overwritten.
            authorizationRequest.Query["response_type"] = "code";

            if (!string.IsNullOrWhiteSpace(parameters.AuthProvider))
            {
                authorizationRequest.Query["auth_provider"] = parameters.AuthProvider;
            }

            IHttpClient httpClient = GetClient();
            var authorizationResponse = await OAuthRequestHelpers.ExecuteAuthorizeRequestAsync(authorizationRequest, httpClient);
            return authorizationResponse.Code;
        }

        /// <inheritdoc />
        protected override IHttpClient GetClient()
        {
            // This client retries on 503 up to RetryCount times and is used for both the authorize
            // request and the token request of this flow, in place of the ClientBuilder client.
            return new Cyverex.Graph.Client.Http.ClientCredentialsHttpClient(GrantFlowParameters.RetryCount);
        }
    }
}
