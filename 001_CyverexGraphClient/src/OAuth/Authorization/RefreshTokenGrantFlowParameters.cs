namespace Cyverex.Graph.Client.OAuth.Authorization
{
    /// <summary>
    /// Parameters required to execute <c>Refresh Token</c> grant flow.
    /// </summary>
    internal sealed class RefreshTokenGrantFlowParameters : GrantFlowParameters
    {
        /// <summary>
        /// Refresh token which was previously obtained.
        /// </summary>
        public string RefreshToken { get; set; }
    }
}
