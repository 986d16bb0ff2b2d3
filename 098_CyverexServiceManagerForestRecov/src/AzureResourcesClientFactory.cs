/*
 * Builds authenticated Azure Resource Manager clients from several kinds of credential. Each
 * public method turns its input into a token provider for the endpoint resolved in the
 * constructor. It then hands that provider to the shared Create helper, which authenticates the
 * fluent management API against the global Azure cloud. Subscription clients also bind that client
 * to one subscription. When only an identifier string is given, the subscription record and its
 * credentials are first looked up through the request service.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;
using log4net;
using Microsoft.Azure.Management.Fluent;
using static Microsoft.Azure.Management.Fluent.Azure;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Rest;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class AzureResourcesClientFactory : IAzureResourcesClientFactory
    {
        private readonly ILog logger;
        private readonly IFactory<ITokenProvider> tokenProviderFactory;
        private readonly IRequestService requestService;
        /// <summary>
        /// Resolved once from the "AzureRM" service endpoint entry and reused for every token
        /// provider created here.
        /// </summary>
        private readonly GraphEndpoint _azureRmEndpoint;

        public AzureResourcesClientFactory(IFactory<ITokenProvider> tokenProviderFactory,
            IRequestService requestService,
            IServiceEndpoints serviceEndpoints,
            ILog logger)
        {
            this.tokenProviderFactory = tokenProviderFactory;
            this.logger = logger;
            this.requestService = requestService;

            _azureRmEndpoint = serviceEndpoints.GetServiceEndpoint("AzureRM");
        }

        public Task<IAuthenticated> CreateClientAsync(string username, string refreshToken, string tenant)
        {
            EnsureArg.IsNotNull(username);
            EnsureArg.IsNotNull(refreshToken);

            var tokenProvider = tokenProviderFactory.CreateInstance(_azureRmEndpoint, username, refreshToken, tenant);

            return Task.FromResult(Create(tokenProvider));
        }

        public Task<IAuthenticated> CreateClientAsync(ServiceManager.Schema.Contracts.Models.Configuration.connectionCredential credential)
        {
            EnsureArg.IsNotNull(credential);
            // Only token credentials are handled; any other credential type throws
            // NotImplementedException, and the tenant is passed as "common".
            if (!(credential is tokenCredential tokenCredential)) throw new NotImplementedException();

            var tokenProvider = tokenProviderFactory.CreateInstance(_azureRmEndpoint, tokenCredential, "common");

            return Task.FromResult(Create(tokenProvider));
        }

        public Task<IAzure> CreateSubscriptionClientAsync(azureSubscription subscription)
        {
            EnsureArg.IsNotNull(subscription.credentials);

            // The subscription's stored credentials drive token acquisition with an empty tenant
            // string, and the resulting client is scoped to subscriptionId.
            ITokenProvider tokenProvider = tokenProviderFactory.CreateInstance(_azureRmEndpoint, subscription.credentials, "");

            return Task.FromResult(Create(tokenProvider)
                .WithSubscription(subscription.subscriptionId.ToString()));
        }

        public async Task<IAzure> CreateSubscriptionClientAsync(string subscriptionId)
        {
            // The lookup expands the credentials navigation, which the overload below requires to
            // be non-null.
            var subscription = await GetSubscriptionAsync(subscriptionId);
            return await CreateSubscriptionClientAsync(subscription);
        }

        private async Task<azureSubscription> GetSubscriptionAsync(string id)
        {
            // Doubling single quotes keeps the value inside the quoted literal, so "ab'c" becomes
            // "id eq 'ab''c'"; a null id gives "id eq ''".
            string filter = $"id eq '{id?.Replace("'", "''")}'";
            // A GUID-shaped id may be either the record id or the subscription id, so both are
            // matched, giving "id eq '<guid>' or subscriptionId eq <guid>".
            if (Guid.TryParse(id, out var subscriptionId))
            {
                filter += $" or {nameof(azureSubscription.subscriptionId)} eq {subscriptionId}";
            }

            var query = new QueryOption[] { new FilterOption(filter), new ExpandOption(new[] { $"{nameof(azureSubscription.credentials)}" }) };
            var subscription = await requestService.SearchFirstAsync<azureSubscription>(GraphPath.ManagedSubscriptions, null, query);
            // No match is reported as NotFoundException carrying the requested id rather than
            // returning null.
            if (subscription == null)
                throw new NotFoundException(Errors.Azure_SubscriptionNotFound, id);

            return subscription;
        }

        private IAuthenticated Create(ITokenProvider tokenProvider)
        {
            TokenCredentials credentials = new TokenCredentials(tokenProvider);
            // The same TokenCredentials serves as both management and graph credentials, with the
            // client id left null.
            var credential = new AzureCredentials(credentials, credentials, null, AzureEnvironment.AzureGlobalCloud);
            logger.Debug($"Connecting to Azure RM. Tenant: {credentials.TenantId} Caller: {credentials.CallerId}");

            // The returned client is not yet bound to a subscription; callers needing resources
            // call WithSubscription, as the subscription overload does.
            return Microsoft.Azure.Management.Fluent.Azure.Configure()
                .WithLogLevel(HttpLoggingDelegatingHandler.Level.Basic)
                .Authenticate(credential);
        }
    }
}
