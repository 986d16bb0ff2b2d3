namespace Cyverex.Graph.Client.OAuth.Authorization
{
    using Cyverex.Graph.Client.Http;
    using Cyverex.Graph.Common;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Represents an OAuth2 grant flow.
    /// Use specialized sub-classes to execute a particular flow such as
    /// Authorization Code, Password, Refresh Token, etc.
    /// </summary>
    internal abstract class GrantFlow
    {
        /// <summary>
        /// Initialized an instance of the <see cref="GrantFlow"/> class.
        /// </summary>
        /// <param name="grantFlowParameters">Parameters required to execute flow.</param>
        protected GrantFlow(GrantFlowParameters grantFlowParameters)
        {
            // Null parameters are rejected here, so subclasses can cast GrantFlowParameters
            // without checking for null.
            ExceptionHelper.CheckArgumentNotNull(grantFlowParameters, "grantFlowParameters");
        
            this.GrantFlowParameters = grantFlowParameters;
        }

        /// <summary>
        /// Executes the grant flow. Requests a token from the configured authority.
        /// </summary>
        /// <returns>Token response.</returns>
        public async Task<OAuthTokenResponse> PerformTokenRequestAsync()
        {
            var tokenRequest = new OAuthRequest { Authority = this.GrantFlowParameters.Authority };
            // The request is built completely, including any authorization-code fetch, before a
            // client is created or a call is made.
            this.BuildTokenRequest(tokenRequest);
            return await OAuthRequestHelpers.ExecuteTokenRequestAsync(tokenRequest, GetClient()).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the flow parameters.
        /// </summary>
        protected GrantFlowParameters GrantFlowParameters { get; set; }

        /// <summary>
        /// Implemented by inheriting classes to build a token request of a specific type.
        /// </summary>
        /// <param name="tokenRequest">
        /// Token request object to which properties specific to a grant flow are to be added.
        /// </param>
        protected virtual void BuildTokenRequest(OAuthRequest tokenRequest)
        {
            // Call into virtual method to setup client information headers in the request.
            this.BuildHeaders(tokenRequest);

            // Add client_id
            tokenRequest.Body.Add("client_id", this.GrantFlowParameters.ClientId);

            // Add scope
            tokenRequest.Body.Add("scope", string.Join(" ", this.GrantFlowParameters.Scope));
        }

        /// <summary>
        /// Setup client information headers in the request.
        /// </summary>
        /// <param name="tokenRequest">
        /// Token request object to which properties specific to a grant flow are to be added.
        /// </param>
        protected virtual void BuildHeaders(OAuthRequest tokenRequest)
        {
            // Each client-information header is sent only when its value is non-empty; empty
            // values are left out instead of being sent blank.
            if (!string.IsNullOrEmpty(this.GrantFlowParameters.ApiClient))
            {
                tokenRequest.Headers.Add("x-client-SKU", this.GrantFlowParameters.ApiClient);
            }

            if (!string.IsNullOrEmpty(this.GrantFlowParameters.ApiClientVersion))
            {
                tokenRequest.Headers.Add("x-client-Ver", this.GrantFlowParameters.ApiClientVersion);
            }

            if (!string.IsNullOrEmpty(this.GrantFlowParameters.ApiClientCpu))
            {
                tokenRequest.Headers.Add("x-client-CPU", this.GrantFlowParameters.ApiClientCpu);
            }

            if (!string.IsNullOrEmpty(this.GrantFlowParameters.ApiClientOs))
            {
                tokenRequest.Headers.Add("x-client-OS", this.GrantFlowParameters.ApiClientOs);
            }
        }

        /// <summary>
        /// Gets the client to make calls to the token endpoint.
        /// </summary>
        /// <returns>A client with which to talk to the token endpoint.</returns>
        protected virtual IHttpClient GetClient()
        {
            // This is the default token client; subclasses may override it to use a different
            // transport.
            return new Cyverex.Graph.Client.Http.AuthProviderHttpClient(this.GrantFlowParameters.ClientBuilder);
        }
    }
}
