/*
 * Builds authenticated Azure Resource Manager clients. Each entry point turns its input (a user
 * name with refresh token, a stored connection credential, or a managed subscription) into a token
 * provider for the AzureRM endpoint. CreateAsync then wraps that provider in Azure credentials.
 * Subscription clients first look up the subscription record with its credentials expanded, then
 * bind the authenticated client to that subscription's id.
 */
namespace Cyverex.ServiceManager.Cloud.Azure
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Common.Contracts.Dependency;
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.Office365.Contracts;
    using Cyverex.ServiceManager.Office365.Contracts.Models;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Resources;
    using Cyverex.ServiceManager.JsonScheme.Strings;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
    using Microsoft.Azure.Management.Fluent;
    using static Microsoft.Azure.Management.Fluent.Azure;
    using Microsoft.Azure.Management.ResourceManager.Fluent;
    using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
    using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
    using Microsoft.Rest;

    internal class AzureResourcesClientFactory : IAzureResourcesClientFactory
    {
        private readonly log4net.ILog logger;
        private readonly IFactory<ITokenProvider> tokenProviderFactory;
        private readonly IRequestService requestService;
        private readonly GraphEndpoint _azureRmEndpoint;
        private readonly IAzureSettingsLoader _azureSettingsLoader;

        public AzureResourcesClientFactory(IFactory<ITokenProvider> tokenProviderFactory, IRequestService requestService, IServiceEndpoints serviceEndpoints, IAzureSettingsLoader azureSettingsLoader, log4net.ILog logger)
        {
            this.tokenProviderFactory = tokenProviderFactory;
            this.requestService = requestService;
            this.logger = logger;
            // Resolved once at construction, so every token provider this instance creates targets
            // the same AzureRM endpoint.
            _azureRmEndpoint = serviceEndpoints.GetServiceEndpoint("AzureRM");
            _azureSettingsLoader = azureSettingsLoader;
        }

        public Task<IAuthenticated> CreateClientAsync(string username, string refreshToken, string tenant)
        {
            EnsureThat.EnsureArg.IsNotNull(username);
            EnsureThat.EnsureArg.IsNotNull(refreshToken);

            ITokenProvider tokenProvider = this.tokenProviderFactory.CreateInstance(this._azureRmEndpoint, username, refreshToken, tenant);
            return this.CreateAsync(tokenProvider);
        }

        public Task<IAuthenticated> CreateClientAsync(connectionCredential credential)
        {
            // Credential-only clients use the realm "common", while subscription clients pass an
            // empty realm; the realm goes unchanged to the token provider factory.
            return this.CreateClientWithRealmAsync(credential, "common");
        }

        public async Task<IAzure> CreateSubscriptionClientAsync(cloudSubscription subscription)
        {
            var client = await this.CreateClientWithRealmAsync(subscription.credentials, "");
            // Authenticate yields a client with no subscription selected; WithSubscription binds
            // it to the record's Azure subscription id.
            return client.WithSubscription(subscription.subscriptionId);
        }


        private Task<IAuthenticated> CreateClientWithRealmAsync(connectionCredential credential, string realm)
        {
            EnsureThat.EnsureArg.IsNotNull(credential);
            // Only credentials with exactly this object type are accepted; any other type throws
            // before a token provider is created.
            if (credential.objectType != "cyverex.graph.tokenCredential")
            {
                throw new NotSupportedException();
            }
            var tokenCredential = credential.ToDerivedType<tokenCredential>();

            ITokenProvider tokenProvider = this.tokenProviderFactory.CreateInstance(this._azureRmEndpoint, tokenCredential, realm);
            return this.CreateAsync(tokenProvider);
        }

        public async Task<IAzure> CreateSubscriptionClientAsync(string subscriptionId)
        {
            // Accepts either the record id or the Azure subscription id, since the lookup filter
            // matches both.
            var subscription = await this.GetSubscriptionAsync(subscriptionId);
            return await this.CreateSubscriptionClientAsync(subscription);
        }


        private async Task<cloudSubscription> GetSubscriptionAsync(string id)
        {
            // Doubling single quotes keeps the id inside the quoted filter literal, e.g. a'b
            // becomes a''b; a null id gives null here and interpolates as ''.
            var escapedId = id?.Replace("'", "''");
            var filter = $"{nameof(cloudSubscription.id).ToCamelCase()} eq '{escapedId}' or {nameof(cloudSubscription.subscriptionId).ToCamelCase()} eq '{escapedId}'";
            // Credentials are expanded because CreateSubscriptionClientAsync reads
            // subscription.credentials from the returned record; only the first match is used.
            var subscription = await this.requestService.SearchFirstAsync<cloudSubscription>(
                GraphPath.ManagedSubscriptions,
                null,
                new List<QueryOption>()
                {
                    new FilterOption(filter),
                    new ExpandOption(nameof(cloudSubscription.credentials).ToCamelCase())
        },
                ExecutionFlow.Composite);

            if (subscription == null)
            {
                // Reports the id as the caller passed it, not the escaped form.
                throw new NotFoundException(Errors.Azure_SubscriptionNotFound, id);
            }

            return subscription;
        }


        private async Task<IAuthenticated> CreateAsync(ITokenProvider tokenProvider)
        {
            var credentials = new TokenCredentials(tokenProvider);
            // The same token credentials fill both credential slots. The tenant is left null and
            // the cloud is fixed to the global Azure cloud.
            var multiTenantCredentials = new AzureCredentials(credentials, credentials, null, AzureEnvironment.AzureGlobalCloud);

            // The partner GUID is loaded on every client creation and sent in the user agent as
            // pid-{guid}.
            string partnerGuid = await this._azureSettingsLoader.GetPartnerGuidAsync();
            this.logger.Debug($"Connecting to Azure RM. Tenant: {credentials.TenantId}, Caller: {credentials.CallerId}, PartnerGuid: {partnerGuid}");

            var client = Azure
                .Configure()
                .WithUserAgent($"pid-{partnerGuid}", string.Empty)
                .WithLogLevel(HttpLoggingDelegatingHandler.Level.Basic)
                .Authenticate(multiTenantCredentials);

            return client;
        }
    }
}
