namespace Cyverex.Graph.Client.OAuth.Authorization
{
    using System;

    /// <summary>
    /// Creates instances of <see cref="GrantFlow"/> based on params.
    /// </summary>
    internal static class GrantFlowFactory
    {
        /// <summary>
        /// Create an instance of <see cref="GrantFlow"/>.
        /// </summary>
        /// <param name="parameters">Grant flow parameters instance.</param>
        /// <returns>An instance of a grant flow that can be executed.</returns>
        internal static GrantFlow CreateFromParameters(GrantFlowParameters parameters)
        {
            // The authorization-code parameters are checked first, and any non-blank Code selects
            // explicit mode; otherwise the code is obtained through WIA.
            if (parameters is AuthorizationCodeGrantFlowParameters)
            {
                AuthorizationCodeGrantFlowParameters authCodeParams = (AuthorizationCodeGrantFlowParameters)parameters;

                // This uses IsNullOrWhiteSpace while ExplicitAuthorizationCodeGrantFlow uses
                // IsNullOrEmpty, so a whitespace-only code goes to the WIA flow instead.
                if (!string.IsNullOrWhiteSpace(authCodeParams.Code))
                {
                    return new ExplicitAuthorizationCodeGrantFlow(authCodeParams);
                }
                else
                {
                    return new WindowsIntegratedAuthorizationCodeGrantFlow(authCodeParams);
                }
            }
            else if (parameters is PasswordGrantFlowParameters)
            {
                return new PasswordGrantFlow((PasswordGrantFlowParameters)parameters);
            }
            else if (parameters is RefreshTokenGrantFlowParameters)
            {
                return new RefreshTokenGrantFlow(parameters as RefreshTokenGrantFlowParameters);
            }

            // Any other parameter type, or a null one, is not supported.
            throw new NotSupportedException();
        }
    }
}
