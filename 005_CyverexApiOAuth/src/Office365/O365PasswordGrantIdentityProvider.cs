/*
 * Builds Office 365 password-grant connection parameters from a user name and a SecureString
 * password, and the inherited flow exchanges them for tokens and builds claims. A null scope
 * becomes an empty array instead of failing, and the same scope is also passed to the base
 * identity provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.OAuth;
using Cyverex.Graph.Common;

namespace Cyverex.Api.OAuth.Office365
{
    internal sealed class O365PasswordGrantIdentityProvider : O365IdentityProvider
    {
        internal O365PasswordGrantIdentityProvider(string clientId, IEnumerable<string> scope, Uri tokenEndpoint,
            Uri meEndpoint, string userName, SecureString password, IHttpClientBuilder clientBuilder)
            : base(clientId, scope, meEndpoint, clientBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(tokenEndpoint, nameof(tokenEndpoint));
            ExceptionHelper.CheckArgumentNotNull(userName, nameof(userName));
            ExceptionHelper.CheckArgumentNotNull(password, nameof(password));
            ConnectionParameters = ConnectionParameters.CreatePassword(tokenEndpoint, clientId,
                scope?.ToArray() ?? new string[0], userName, password, "office365", clientBuilder);
        }
    }
}
