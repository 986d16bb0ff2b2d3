using Cyverex.Graph.Common;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers
{
    /// <summary>
    /// Signs the user in through the system browser, then renews the token silently from MSAL's
    /// cache for the account that signed in.
    /// </summary>
    internal sealed class InteractiveTokenProvider : ITokenProvider
    {
        internal InteractiveTokenProvider(InteractiveConnectionParameters parameters)
        {
            ExceptionHelper.CheckArgumentNotNull(parameters, nameof(parameters));
            this.Parameters = parameters;
        }

        private InteractiveConnectionParameters Parameters { get; set; }

        public async Task<IAccessToken> AcquireAccessTokenAsync()
        {
            var application = PublicClientApplicationBuilder.Create(this.Parameters.ClientId)
                .WithAuthority(this.Parameters.Authority.ToString(), !this.Parameters.DontValidateAuthority)
                .WithRedirectUri("http://localhost")
                .Build();

            return await Helpers.AcquireInteractiveAsync(application, application.AcquireTokenInteractive(this.Parameters.Scope),
                this.Parameters.Scope, this.Parameters.ExpirationThreshold).ConfigureAwait(false);
        }
    }
}
