/*
 * Builds Graph clients that each set a Bearer Authorization header on every outgoing request. The
 * clients differ only in where that token comes from: a password grant, a caller-supplied token
 * renewed through its refresh token, or the application token service keyed by tenant. The two
 * cached-token variants keep their token in a local variable captured by the header callback, so
 * each client has its own cache that lives as long as the client and is never shared. Every client
 * gets the same request caller and a fresh HTTP provider from CreateProvider, whose overall
 * timeout is read from the HTTP client settings first and the Graph settings second.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using System.Net.Http.Headers;

namespace Cyverex.ServiceManager.Office365
{
    public class GraphClientFactory : IGraphClientFactory
    {
        /// <summary>
        /// Threshold in seconds (10 * 60 = 600) passed to IsExpired by both cached-token clients
        /// when deciding whether to fetch a new token.
        /// </summary>
        private const long ExpirationThresholdSeconds = 10 * 60;
        private readonly ILog logger;
        private readonly IV1TokenProvider tokenProvider;
        private readonly ITokenService tokenService;
        private readonly IServiceEndpoints serviceEndpoints;
        private readonly IGraphRequestCaller requestCaller;
        private readonly IPerfCounterService perfCounterService;
        private readonly IJsonGraphConverter converter;
        private readonly ISerializer graphSerializer;
        private readonly IOptions<GraphSettings> graphSettings;
        private readonly IHttpClientSettings httpClientSettings;

        public GraphClientFactory(IV1TokenProvider tokenProvider, ITokenService tokenService,
            IServiceEndpoints serviceEndpoints, IPerfCounterService perfCounterService,
            IJsonGraphConverter converter, IGraphRequestCaller requestCaller, ISerializer graphSerializer, IOptions<GraphSettings> graphSettings,
            IHttpClientSettings httpClientSettings, ILog logger)
        {
            this.logger = logger;
            this.tokenProvider = tokenProvider;
            this.tokenService = tokenService;
            this.graphSerializer = graphSerializer;
            this.serviceEndpoints = serviceEndpoints;
            this.requestCaller = requestCaller;
            this.perfCounterService = perfCounterService;
            this.converter = converter;
            this.graphSettings = graphSettings;
            this.httpClientSettings = httpClientSettings;
        }

        /// <summary>
        /// Uses the "MsGraph" service endpoint's client id and resource for a password grant, and
        /// keeps the credentials in the closure for the life of the returned client.
        /// </summary>
        public IGraphClient GetMsGraphClient(string username, string password, string tenant)
        {
            // Starts as null so the first request always fetches a token; later requests reuse it
            // until IsExpired reports true.
            AuthToken cachedToken = null;

            var endpoint = serviceEndpoints.GetServiceEndpoint("MsGraph");

            // The null argument fills the same position as the tenant-specific base path in
            // GetClientAsync, so these clients use no extra path.
            return new GraphClient(logger, perfCounterService, async r =>
            {
                if (cachedToken == null || cachedToken.IsExpired(ExpirationThresholdSeconds))
                {
                    cachedToken = await tokenProvider.PasswordAsync(username, password, tenant, endpoint.ClientId, endpoint.Resource);
                }

                r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cachedToken.AccessToken);
            }, endpoint, null, requestCaller: requestCaller,
            httpProvider: CreateProvider());
        }

        /// <summary>
        /// Starts from a token the caller already holds and renews it only through its refresh
        /// token.
        /// </summary>
        public IGraphClient GetMsGraphClient(AuthToken token)
        {
            // A null token throws here, before any endpoint lookup or client construction.
            EnsureArg.IsNotNull(token, nameof(token));

            // Basic in-code cache based on expiration time
            AuthToken cachedToken = token;
            // Read once from the original token and reused for every refresh.
            var clientId = token.ClientId();
            var endpoint = serviceEndpoints.GetServiceEndpoint("MsGraph");
            return new GraphClient(logger, perfCounterService, async r =>
            {
                // Without a refresh token no renewal is attempted, and the current token is sent
                // as it is even after IsExpired reports true.
                if (cachedToken.IsExpired(ExpirationThresholdSeconds) && cachedToken.Refresh_token != null)
                {
                    // The UPN and tenant always come from the original token. The result replaces
                    // cachedToken, so the next refresh uses the newest refresh token.
                    cachedToken = await tokenProvider.RefreshTokenAsync(token.Upn(), cachedToken.Refresh_token, token.TenantId(), clientId, resource: endpoint.Resource);
                }

                r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cachedToken.AccessToken);
            }, endpoint, null, requestCaller: requestCaller,
            httpProvider: CreateProvider());
        }

        /// <summary>
        /// Uses the application endpoint, the exchangeOnline service type and no extra base path.
        /// </summary>
        public Task<IGraphClient> GetClientAsync(string tenantId)
        {
            var endpoint = serviceEndpoints.GetApplicationEndpoint();

            return GetClientAsync(tenantId, endpoint, serviceType.exchangeOnline);
        }

        /// <summary>
        /// Creates a client that authenticates with the application token for the given <see cref="serviceType"/>.
        /// Additionally specify a tenant specific base API path.
        /// </summary>
        /// <param name="additionaBaseUrl">Tenant specific API path.</param>
        public Task<IGraphClient> GetClientAsync(string tenantId, GraphEndpoint endpoint, serviceType serviceType, string? additionaBaseUrl = null)
        {
            // Copied into locals so the header callback captures only these two values.
            var clientId = endpoint.ClientId;
            var resource = endpoint.Resource;

            // Delegates to the token service, let it handle the expiration time check.
            return Task.FromResult((IGraphClient)new GraphClient(logger, perfCounterService,
                async r =>
                {
                    // Asks the token service for a token on every request; any caching or expiry
                    // handling is up to that service.
                    var token = await tokenService.GetTokenAsync(tenantId, resource, clientId, serviceType);
                    r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                }, endpoint, additionaBaseUrl, requestCaller: requestCaller,
              httpProvider: CreateProvider()));
        }

        /// <summary>
        /// Called once per client, so each client gets its own provider with its own timeout.
        /// </summary>
        private IHttpProvider CreateProvider()
        {
            var provider = new HttpProvider(graphSerializer);
            // Null when the settings object is null or GetClientTimeout returns null.
            var timeout = httpClientSettings?.GetClientTimeout();

            // Zero counts as unset. For example, a client timeout of zero and a Graph
            // ClientTimeout of 100 seconds gives 100 seconds, while zero in both leaves timeout
            // null.
            if (!timeout.HasValue || timeout == TimeSpan.Zero)
            {
                timeout = null;

                if (graphSettings?.Value is not null)
                {
                    if(graphSettings?.Value.ClientTimeout != TimeSpan.Zero)
                    {
                        timeout = graphSettings.Value.ClientTimeout;
                    }
                }
            }

            // With no value, the provider keeps its own default overall timeout.
            if (timeout.HasValue)
            {
                provider.OverallTimeout = timeout.Value;
            }

            return provider;
        }
    }
}
