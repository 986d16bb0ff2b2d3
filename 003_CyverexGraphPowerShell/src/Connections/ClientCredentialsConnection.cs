using System.Net;

using Cyverex.Graph.Client;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Configuration;

namespace Cyverex.Graph.PowerShell.Connections
{
    /// <summary>
    /// Client Credentials Connection.
    /// </summary>
    internal sealed class ClientCredentialsConnection : IGraphConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientCredentialsConnection"/> class.
        /// </summary>
        internal ClientCredentialsConnection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientCredentialsConnection"/> class.
        /// </summary>
        /// <param name="credentials">The network credentials.</param>
        internal ClientCredentialsConnection(NetworkCredential credentials)
        {
            // Only this constructor sets Credentials; the parameterless one leaves it null,
            // meaning the process's default network credentials are used.
            ExceptionHelper.CheckArgumentNotNull(credentials, "credentials");
            Credentials = credentials;
        }

        /// <summary>
        /// Gets the  network credentials.
        /// </summary>
        internal NetworkCredential Credentials
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets tenant.
        /// </summary>
        public string Tenant
        {
            get
            {
                if (Credentials == null)
                {
                    // With no explicit credentials the tenant is the current Windows user's
                    // domain.
                    return CredentialCache.DefaultNetworkCredentials.Domain;
                }

                return Credentials.Domain;
            }
        }

        /// <summary>
        /// Gets user.
        /// </summary>
        public string User
        {
            get
            {
                if (Credentials == null)
                {
                    return CredentialCache.DefaultNetworkCredentials.UserName;
                }

                return Credentials.UserName;
            }
        }

        /// <summary>
        /// Gets scope.
        /// </summary>
        public string[] Scope
        {
            get
            {
                // Network credentials carry no OAuth scope, so an empty array is returned.
                return Common.Utils.EmptyArray<string>.Instance;
            }
        }

        /// <summary>
        /// Gets the <see cref="GraphClient"/>.
        /// </summary>
        /// <param name="endpoint">The HTTP endpoint.</param>
        /// <param name="timeoutSec">The request timeout in seconds.</param>
        /// <returns>Graph client.</returns>
        public GraphClient GetClient(System.Uri endpoint, int? timeoutSec = null)
        {
            // Both values are read from configuration on every call, so config changes apply to
            // the next client created.
            var retryCount = GlobalConfiguration.HttpClientRetryCount;
            var timeout = GlobalConfiguration.GetTimeout(timeoutSec);

            // The parameterless HTTP client is used when no explicit credentials were given,
            // leaving authentication to the default identity.
            return new GraphClient(
                endpoint,
                Credentials == null ?
                        new ClientCredentialsHttpClient(retryCount, timeout) :
                        new ClientCredentialsHttpClient(Credentials, retryCount, timeout));
        }
    }
}
