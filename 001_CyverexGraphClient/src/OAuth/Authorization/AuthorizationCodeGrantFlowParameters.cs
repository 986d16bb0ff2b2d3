namespace Cyverex.Graph.Client.OAuth.Authorization
{
    using System;

    /// <summary>
    /// Parameters for <c>Authorization Code</c> grant flow.
    /// </summary>
    internal class AuthorizationCodeGrantFlowParameters : GrantFlowParameters
    {
        /// <summary>
        /// Authorize endpoint for acquiring authorization code.
        /// </summary>
        public Uri AuthorizeEndpoint { get; set; }

        /// <summary>
        /// Redirect URL which was used to acquire authorization code.
        /// </summary>
        public string RedirectUrl { get; set; }

        /// <summary>
        /// If acquired explicitly, AuthorizationCode can be passed in to flow.
        /// Otherwise, authorization code will be acquired from user at authorize endpoint.
        /// </summary>
        public string Code { get; set; }
    }
}
