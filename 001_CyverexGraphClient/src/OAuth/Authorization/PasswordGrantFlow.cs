namespace Cyverex.Graph.Client.OAuth.Authorization
{
    using Cyverex.Graph.Client.Utils;

    /// <summary>
    /// Grant flow to acquire a token with username and password.
    /// </summary>
    internal sealed class PasswordGrantFlow : GrantFlow
    {
        /// <summary>
        /// Initializes an instance of the <see cref="PasswordGrantFlow"/> class.
        /// </summary>
        /// <param name="parameters">Parameters required to execute flow.</param>
        public PasswordGrantFlow(PasswordGrantFlowParameters parameters)
            : base(parameters)
        {
        }

        /// <inheritdoc />
        protected override void BuildTokenRequest(OAuthRequest tokenRequest)
        {
            // The base call adds client_id and scope; this override adds only the password-grant
            // fields.
            base.BuildTokenRequest(tokenRequest);

            PasswordGrantFlowParameters passwordFlowParameters = (PasswordGrantFlowParameters)this.GrantFlowParameters;

            // Add grant_type.
            tokenRequest.Body.Add("grant_type", "password");

            // Add username and password.
            tokenRequest.Body.Add("username", passwordFlowParameters.UserId);
            // The SecureString is turned into a plain string here so it can go in the form body.
            tokenRequest.Body.Add("password", MiscUtils.GetFromSecureString(passwordFlowParameters.Password));

            // A blank AuthProvider is left out entirely rather than sent empty.
            if (!string.IsNullOrWhiteSpace(passwordFlowParameters.AuthProvider))
            {
                tokenRequest.Body.Add("auth_provider", passwordFlowParameters.AuthProvider);
            }
        }
    }
}
