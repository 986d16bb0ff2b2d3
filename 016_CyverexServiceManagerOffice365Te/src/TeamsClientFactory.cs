/*
 * Creates a TeamsClient per tenant. The tenant's Lync service URL is discovered and cached, and
 * the client gets a delegate that requests a token for the fixed Teams resource using the
 * management application id. After the first successful discovery for a tenant, later clients
 * reuse the cached URL. Tokens are fetched whenever a client invokes the delegate, not when the
 * client is built.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Teams
{
    public class TeamsClientFactory : ITeamsClientFactory
    {
        private const string teamsResource = "48ac35b8-9aa8-4d74-927d-1f4a14a0b239";

        private readonly ILog logger;
        private readonly ITokenService tokenService;
        private readonly IGraphRetryHandler graphRetryHandler;
        private readonly ILyncDiscovery lyncDiscovery;
        /// <summary>
        /// Maps tenant id to discovered service URL; entries are only added, never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> services;
        private readonly string mgmtAppId;

        public TeamsClientFactory(IServiceEndpoints endpoints,
            ITokenService tokenService,
            IGraphRetryHandler graphRetryHandler,
            ILyncDiscovery lyncDiscovery,
            ILog logger)
        {
            this.logger = logger;
            this.tokenService = tokenService;
            this.graphRetryHandler = graphRetryHandler;
            this.lyncDiscovery = lyncDiscovery;
            this.services = new ConcurrentDictionary<string, string>();
            this.mgmtAppId = endpoints.GetApplicationId();
        }

        public async Task<ITeamsClient> GetClientAsync(string tenantId)
        {
            var service = await GetServiceUrlAsync(tenantId);
            // The delegate captures tenantId, so no token is requested until the client sends a
            // request.
            var aquireToken = new Func<Task<string>>(() => GetTokenAsync(tenantId));
            return new TeamsClient(service, graphRetryHandler.GetPolicy(), aquireToken, logger);
        }

        private async Task<string> GetTokenAsync(string tenantId)
        {
            var token = await tokenService.GetTokenAsync(tenantId, teamsResource, mgmtAppId, serviceType.exchangeOnline);
            return token.AccessToken;
        }

        private async Task<string> GetServiceUrlAsync(string tenantId)
        {
            // Two callers racing on a new tenant may both run discovery. TryAdd keeps whichever
            // value is stored first, and each caller still returns its own result.
            services.TryGetValue(tenantId, out var service);
            if (service == null)
            {
                service = await lyncDiscovery.DiscoverServiceAsync(tenantId);
                services.TryAdd(tenantId, service);
            }
            return service;
        }
    }
}
