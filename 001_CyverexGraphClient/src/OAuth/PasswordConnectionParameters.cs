using System;
using System.Security;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OAuth
{
    /// <summary>
    /// Resource-owner password grant parameters; always non-interactive.
    /// </summary>
    public sealed class PasswordConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// Initializes an instance of the <see cref="PasswordConnectionParameters"/> class.
        /// </summary>
        /// <param name="authorityEndpoint">The authority endpoint.</param>
        /// <param name="clientId">The application identifier.</param>
        /// <param name="scope">The scopes.</param>
        /// <param name="userId">The user identifier.</param>
        /// <param name="password">The user password.</param>
        /// <param name="authProvider">The authentication provider to use.</param>
        /// <param name="clientBuilder">The <see cref="IHttpClientBuilder"></see>.</param>
        public PasswordConnectionParameters(
            Uri authorityEndpoint,
            string clientId,
            string[] scope,
            string userId,
            SecureString password,
            string authProvider,
            IHttpClientBuilder clientBuilder)
            : base(GrantType.Password, false, authorityEndpoint, clientId, scope, authProvider, clientBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(userId, "userId");
            // An empty user id is rejected like null, but a whitespace-only id passes.
            if (userId == string.Empty)
            {
                throw new ArgumentException("userId");
            }

            ExceptionHelper.CheckArgumentNotNull(password, "password");

            this.UserId = userId;
            // The SecureString is stored as given, so disposing it elsewhere affects these
            // parameters.
            this.Password = password;
        }

        /// <summary>
        /// Gets the user identifier.
        /// </summary>
        public string UserId { get; private set; }

        /// <summary>
        /// Gets the user password.
        /// </summary>
        public SecureString Password { get; private set; }
    }
}
