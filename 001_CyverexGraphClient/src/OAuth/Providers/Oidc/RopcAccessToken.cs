using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers.Oidc
{
    /// <summary>
    /// Represents a MSAL access token.
    /// </summary>
    internal sealed class RopcAccessToken : MsalAccessTokenBase
    {
        /// <summary>
        /// Given once at construction and passed to Helpers.ResolveUser on every token change, so
        /// it holds for each token a refresh stores.
        /// </summary>
        private readonly string _userId;

        private string _rawToken;

        public RopcAccessToken(string rawToken, string userId)
        {
            // Must be assigned before RawToken, because the RawToken setter reads _userId to
            // resolve User.
            _userId = userId;
            RawToken = rawToken;
        }

        public string RawToken
        {
            get => _rawToken;
            set
            {
                _rawToken = value;

                // Every assignment reparses the token and overwrites User and Tenant, so a refresh
                // that stores a new token also updates them.
                JObject payload = Helpers.ParseJwtClaims(value);

                User = Helpers.ResolveUser(payload, _userId);
                Tenant = Helpers.GetClaim(payload, "tid");
            }
        }

        public string RefreshToken { get; set; }

        public DateTimeOffset ExpiresOn { get; set; }

        public Func<RopcAccessToken, Task> RefreshAction { get; set; }

        /// <summary>
        /// Gets the value of the Microsoft Graph access token.
        /// </summary>
        public override string TokenValue
            => _rawToken;

        /// <summary>
        /// Gets the UPN (for work or school accounts) or email address (for Microsoft 
        /// Accounts) of the account this token was issued for.
        /// </summary>
        public override string User { get; protected set; }

        /// <summary>
        /// Gets the tenant ID this authentication result was retrieved for.
        /// </summary>
        public override string Tenant { get; protected set; }

        /// <summary>
        /// Authorizes the provided <see cref="System.Net.Http.HttpRequestMessage"/>
        /// with the current access token.
        /// </summary>
        /// <returns>The value of the Authorization header.</returns>
        public override async Task<string> AuthorizeRequestAsync()
        {
            // Without a RefreshAction the token is never renewed and is returned even after
            // ExpiresOn.
            if (RefreshAction != null
                && ExpiresOn - DateTimeOffset.UtcNow < ExpirationThreshold)
            {
                // Ensures that only one thread at a time will refresh the token.
                await RefreshLock.WaitAsync().ConfigureAwait(false);

                // The release sits in finally so that a failing RefreshAction still frees the lock
                // and later callers can retry.
                try
                {
                    // Check again in case another thread has already finished.
                    if (ExpiresOn - DateTimeOffset.UtcNow < ExpirationThreshold)
                    {
                        // Retrieve a new token.
                        await RefreshAction(this).ConfigureAwait(false);
                    }
                }
                finally
                {
                    RefreshLock.Release();
                }
            }

            // Reads the field after any refresh, so the header carries the token RefreshAction
            // stored.
            return "Bearer " + _rawToken;
        }
    }
}
