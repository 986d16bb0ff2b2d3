/*
 * Supplies Bearer authorization headers by calling a token source chosen at construction. The
 * source is either a refresh-token exchange through the v1 provider or a lookup by stored
 * credential id through the token service.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Microsoft.Rest;
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    internal class TokenProvider : ITokenProvider
    {
        private readonly Func<Task<AuthToken>> _getTokenAction;

        public TokenProvider(IV1TokenProvider v1tokenProvider, GraphEndpoint endpoint, string username, string refreshToken, string tenantId)
        {
            _getTokenAction = () => v1tokenProvider.RefreshTokenAsync(username, refreshToken, tenantId, endpoint.ClientId, endpoint.Resource);
        }

        public TokenProvider(ITokenService tokenService, GraphEndpoint endpoint, tokenCredential credentials, string tenantId)
        {
            _getTokenAction = () => tokenService.GetToken(credentials.id, tenantId, endpoint.Resource, endpoint.ClientId);
        }

        public async Task<AuthenticationHeaderValue> GetAuthenticationHeaderAsync(CancellationToken cancellationToken)
        {
            // The delegate runs on every call, so any caching depends on the provider behind it.
            var token = await _getTokenAction();
            return new AuthenticationHeaderValue("Bearer", token.AccessToken);
        }
    }
}
