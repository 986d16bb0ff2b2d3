namespace Cyverex.Graph.Client.OAuth.Authorization
{
    /// <summary>
    /// Grant flow for refreshing an existing token.
    /// </summary>
    internal sealed class RefreshTokenGrantFlow : GrantFlow
    {
        /// <summary>
        /// Initializes an instance of the <see cref="RefreshTokenGrantFlow"/> class.
        /// </summary>
        /// <param name="refreshTokenGrantFlowParameters">Parameters required to execute flow.</param>
        public RefreshTokenGrantFlow(RefreshTokenGrantFlowParameters refreshTokenGrantFlowParameters)
            : base(refreshTokenGrantFlowParameters)
        { }

        /// <inheritdoc />
        protected override void BuildTokenRequest(OAuthRequest tokenRequest)
        {
            // The base call adds client_id and scope; only grant_type and refresh_token are added
            // here.
            base.BuildTokenRequest(tokenRequest);

            RefreshTokenGrantFlowParameters refreshTokenGrantFlowParameters = (RefreshTokenGrantFlowParameters)this.GrantFlowParameters;

            tokenRequest.Body.Add("grant_type", "refresh_token");
            // A null refresh token is not rejected here and goes on to the token endpoint.
            tokenRequest.Body.Add("refresh_token", refreshTokenGrantFlowParameters.RefreshToken);
        }
    }
}
