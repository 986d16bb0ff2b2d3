using Microsoft.Identity.Client;
using System;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers
{
    /// <summary>
    /// An access token that MSAL acquired; renewed through the given refresh action (MSAL's token
    /// cache) once its remaining lifetime drops below the threshold.
    /// </summary>
    internal sealed class MsalAccessToken : MsalAccessTokenBase
    {
        private readonly Func<Task<AuthenticationResult>> _refreshAction;

        private AuthenticationResult _result;

        public MsalAccessToken(AuthenticationResult result, Func<Task<AuthenticationResult>> refreshAction)
        {
            _refreshAction = refreshAction;
            SetResult(result);
        }

        public override string TokenValue => _result.AccessToken;

        public override string Tenant { get; protected set; }

        public override string User { get; protected set; }

        public override async Task<string> AuthorizeRequestAsync()
        {
            if (_result.ExpiresOn - DateTimeOffset.UtcNow < ExpirationThreshold)
            {
                // Ensures that only one thread at a time will refresh the token.
                await RefreshLock.WaitAsync().ConfigureAwait(false);

                try
                {
                    if (_result.ExpiresOn - DateTimeOffset.UtcNow < ExpirationThreshold)
                    {
                        SetResult(await _refreshAction().ConfigureAwait(false));
                    }
                }
                finally
                {
                    RefreshLock.Release();
                }
            }

            return "Bearer " + _result.AccessToken;
        }

        private void SetResult(AuthenticationResult result)
        {
            _result = result;
            Scope = new System.Collections.Generic.List<string>(result.Scopes ?? Array.Empty<string>()).ToArray();
            Tenant = result.TenantId ?? Helpers.GetClaim(Helpers.ParseJwtClaims(result.AccessToken), KnownClaims.TenantId);
            User = result.Account?.Username ?? Helpers.ResolveUser(Helpers.ParseJwtClaims(result.AccessToken));
        }
    }
}
