/*
 * Produces bearer authentication headers from one of two token sources chosen at construction: a
 * refresh-token exchange or a token service looked up by credential id. The chosen call is stored
 * as a delegate and run again on every header request.
 */
using Microsoft.Rest;
using System.Net.Http.Headers;
using O365_Contracts = Cyverex.ServiceManager.Office365.Contracts;
using Auth_Models = Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Contracts.Models;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    internal class TokenProvider : ITokenProvider
    {
        private readonly Func<Task<AuthToken>> _getTokenAction;

        public TokenProvider(O365_Contracts.IV1TokenProvider v1tokenProvider,
            Auth_Models.GraphEndpoint endpoint, string username, string refreshToken, string tenantId)
        {
            // Captures the username and refresh token, so each call refreshes with those same
            // values.
            _getTokenAction = () => v1tokenProvider.RefreshTokenAsync(
                username, refreshToken, tenantId, endpoint.ClientId, endpoint.Resource);
        }

        public TokenProvider(O365_Contracts.ITokenService tokenService,
            Auth_Models.GraphEndpoint endpoint, Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.tokenCredential credentials,
            string tenantId)
        {
            // Only credentials.id is taken from the credential object.
            _getTokenAction = () => tokenService.GetTokenAsync(credentials.id, tenantId, endpoint.Resource, endpoint.ClientId);
        }

        public async Task<AuthenticationHeaderValue?> GetAuthenticationHeaderAsync(CancellationToken cancellationToken)
        {
            AuthToken token = await _getTokenAction();

            // The access token becomes the parameter of a header with the "Bearer" scheme.
            return new AuthenticationHeaderValue("Bearer", token.AccessToken);
        }
    }
}
