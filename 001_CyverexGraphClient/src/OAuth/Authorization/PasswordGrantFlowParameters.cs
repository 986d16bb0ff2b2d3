namespace Cyverex.Graph.Client.OAuth.Authorization
{
    using System.Security;

    /// <summary>
    /// Parameters required to execute <c>Password</c> grant flow.
    /// </summary>
    internal sealed class PasswordGrantFlowParameters : GrantFlowParameters
    {
        /// <summary>
        /// Gets or sets UserId for which to acquire token.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets Password for which to acquire token.
        /// </summary>
        public SecureString Password { get; set; }
    }
}
