using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Cyverex.Graph.Client;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.Providers;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Configuration;

namespace Cyverex.Graph.PowerShell.Connections
{
    /// <summary>
    /// Graph Connection based on AAD.
    /// </summary>
    internal sealed class OAuthGraphConnection : IGraphConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OAuthGraphConnection"/> class.
        /// </summary>
        /// <param name="accessToken">The access token.</param>
        /// <param name="clientBuilder">The HTTP client builder.</param>
        internal OAuthGraphConnection(IAccessToken accessToken, IHttpClientBuilder clientBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(accessToken, "accessToken");
            ExceptionHelper.CheckArgumentNotNull(clientBuilder, "clientBuilder");

            AccessToken = accessToken;
            ClientBuilder = clientBuilder;
        }

        private IHttpClientBuilder ClientBuilder
        {
            get;
            set;
        }

        internal IAccessToken AccessToken
        {
            get;
            private set;
        }

        string IGraphConnection.Tenant
        {
            get
            {
                return AccessToken.Tenant;
            }
        }

        string IGraphConnection.User
        {
            get
            {
                return AccessToken.User;
            }
        }

        string[] IGraphConnection.Scope
        {
            get
            {
                return AccessToken.Scope;
            }
        }

        /// <summary>
        /// Gets the <see cref="GraphClient"/>.
        /// </summary>
        /// <param name="endpoint">The HTTP endpoint.</param>
        /// <param name="timeoutSec">The request timeout in seconds.</param>
        /// <returns>Graph client.</returns>
        GraphClient IGraphConnection.GetClient(Uri endpoint, int? timeoutSec)
        {
            ExceptionHelper.CheckArgumentNotNull(endpoint, nameof(endpoint));

            // The builder given at construction is reused unless a per-call timeout is passed;
            // then a fresh builder with the configured retry count is made.
            IHttpClientBuilder builder = timeoutSec.HasValue ?
                GlobalConfiguration.CreateHttpClientBuilder(timeoutSec) : ClientBuilder;

            return new GraphClient(endpoint, new AuthProviderHttpClient(
                new AuthenticationProvider(async (HttpRequestMessage request) =>
                {
                    // The token is requested per HTTP request, letting the IAccessToken refresh it
                    // between calls; ConfigureAwait(false) avoids resuming on the PowerShell
                    // pipeline thread.
                    string authorization = await AccessToken.AuthorizeRequestAsync()
                        .ConfigureAwait(false);
                    // Parse expects a full header value with scheme, such as "Bearer ..."; a bare
                    // token throws FormatException.
                    request.Headers.Authorization = AuthenticationHeaderValue.Parse(authorization);
                }), builder));
        }
    }
}
