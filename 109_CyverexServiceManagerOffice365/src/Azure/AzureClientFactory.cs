/*
 * Builds a per-tenant AzureClient and gives it the retry policy from graphRetryHandler, the auth
 * checker, the logger and a token delegate bound to that tenant. The delegate asks tokenService
 * for an Azure Resource Manager token. It uses the application id read from the endpoints when the
 * factory is constructed.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Azure
{
    public class AzureClientFactory : IAzureClientFactory
    {
        private const string azureResource = "https://management.azure.com";
        private readonly ILog logger;
        private readonly ITokenService tokenService;
        private readonly IGraphRetryHandler graphRetryHandler;
        private readonly IAzureAuthChecker authService;
        private readonly string mgmtAppId;

        public AzureClientFactory(IServiceEndpoints endpoints, IAzureAuthChecker authService, ITokenService tokenService,
                IGraphRetryHandler graphRetryHandler, ILog logger)
        {
            this.logger = logger;
            this.tokenService = tokenService;
            this.authService = authService;
            this.graphRetryHandler = graphRetryHandler;
            mgmtAppId = endpoints.GetApplicationId();
        }
        public Task<IAzureClient> GetClientAsync(string tenantId)
        {
            // No asynchronous work is done; a new client is built on each call and wrapped in a
            // completed task.
            return Task.FromResult<IAzureClient>
                (
                    new AzureClient(tenantId, graphRetryHandler.GetPolicy(), authService,
                        () => GetTokenAsync(tenantId), logger));
        }

        private Task<AuthToken> GetTokenAsync(string tenantId)
        {
            return tokenService.GetTokenAsync(tenantId, azureResource, mgmtAppId, serviceType.azureRM);
        }
    }
}
