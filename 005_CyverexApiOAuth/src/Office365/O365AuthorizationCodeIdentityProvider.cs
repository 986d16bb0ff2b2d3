/*
 * Builds Office 365 authorization-code connection parameters from a client id, token endpoint,
 * redirect URI, code and scope, and the inherited identity flow redeems them for tokens and
 * claims. The base class is given no scope, so the requested scope reaches the token request only
 * through these parameters.
 */
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.OAuth;
using Cyverex.Graph.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.OAuth.Office365
{
    internal sealed class O365AuthorizationCodeIdentityProvider : O365IdentityProvider
    {
        public O365AuthorizationCodeIdentityProvider(string clientId, Uri tokenEndpoint, Uri meEndpoint,
            string redirectUri, string code, IEnumerable<string> scope, IHttpClientBuilder clientBuilder)
            : base(clientId, null, meEndpoint, clientBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(tokenEndpoint, nameof(tokenEndpoint));
            ExceptionHelper.CheckArgumentIsFalse(string.IsNullOrWhiteSpace(redirectUri), nameof(redirectUri));
            ExceptionHelper.CheckArgumentIsFalse(string.IsNullOrWhiteSpace(redirectUri), nameof(code));
            ExceptionHelper.CheckArgumentNotNull(scope, nameof(scope));
            // The scope is copied to an array here, so later changes to the caller's sequence do
            // not affect the token request.
            ConnectionParameters = new AuthorizationCodeConnectionParameters(
                tokenEndpoint, clientId, scope.ToArray(), redirectUri, null, code, clientBuilder
            );
        }
    }
}
