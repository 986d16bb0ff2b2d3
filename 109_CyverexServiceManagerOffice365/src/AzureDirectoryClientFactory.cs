/*
 * Produces Graph clients for the Azure AD directory API. The constructor fixes one endpoint
 * description (API base URL, resource, default scopes including offline_access and openid, and an
 * api-version query option). GetClientAsync hands that same object to the injected graph client
 * factory together with the tenant id, the azureAD service type and the "myorganization" segment.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;

namespace Cyverex.ServiceManager.Office365
{
    public class AzureDirectoryClientFactory : IAzureDirectoryClientFactory
    {
        private readonly ILog logger;
        private readonly IGraphClientFactory graphClientFactory;
        private readonly GraphEndpoint endpoint;

        public AzureDirectoryClientFactory(IGraphClientFactory graphClientFactory, ILog logger)
        {
            this.logger = logger;
            this.graphClientFactory = graphClientFactory;
            endpoint = new()
            {
                ApiUrl = "https://graph.windows.net",
                ClientId = "<azure-directory-client-id>",
                Resource = "https://graph.windows.net",
                DefaultScope = new[] { "https://graph.windows.net/.default", "offline_access", "openid", "profile" },
                QueryOptions = new Dictionary<string, string>
                {
                    { "api-version", "1.6-internal" }
                }
            };
        }

        /// <summary>
        /// Only the tenant id varies between calls; the endpoint object passed is the same every
        /// time.
        /// </summary>
        public Task<IGraphClient> GetClientAsync(string tenantId)
            => graphClientFactory.GetClientAsync(tenantId, endpoint, serviceType.azureAD, "myorganization");
    }
}
