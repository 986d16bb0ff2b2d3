/*
 * When a managed tenant is created, fills in defaults for connectors that are not yet set up. It
 * finds the first Teams connector and the first mail connector by objectType. A Teams connector
 * that has neither tenant nor channel is enabled and given the new tenant's name. A mail connector
 * without a sender is enabled and given as sender the name of the first entry under the tenant's
 * "credentials" path. The Teams connector is updated before the mail connector.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Alerting.Policies
{
    internal sealed class DefaultConnectorPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType tenantType;
        private readonly IRequestService requestService;

        public DefaultConnectorPolicy(ILog logger, IRequestService requestService, ISchema schema) : base(logger, PolicyType.PostProcess, BuiltinPolicyId.DefaultConnector)
        {
            this.tenantType = schema.GetEntityType("cyverex.graph.managedTenant");
            this.requestService = requestService;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            // Only creates of the managedTenant type are handled, and they are read from the
            // created entity in the response.
            if (request.EntityType == this.tenantType)
            {
                await this.UpdateConnectorsAsync(request.CreatedEntity);
            }
        }

        /// <summary>
        /// Initializes connectors with defaults, if they have not set already
        /// </summary>
        private async Task UpdateConnectorsAsync(GraphObject tenant)
        {
            await this.UpdateTeamsConnectorAsync(tenant);
            await this.UpdateMailConnectorAsync(tenant);
        }

        private async Task UpdateTeamsConnectorAsync(GraphObject tenant)
        {
            var connector = await this.FindConnectorAsync<teamsConnector>("cyverex.graph.teamsConnector");
            // A connector that already has a tenant or a channel is left unchanged, so only one
            // tenant fills an unset Teams connector.
            if (connector is null || connector.tenant != null || connector.channel != null)
                return;
            // The update only carries disabled and tenant, so the connector's other stored
            // properties are not sent.
            await this.requestService.UpdateAsync(connector.objectPath, new teamsConnector()
            {
                disabled = false,
                tenant = tenant.GetName()
            });
        }

        private async Task UpdateMailConnectorAsync(GraphObject tenant)
        {
            var connector = await this.FindConnectorAsync<mailConnector>("cyverex.graph.mailConnector");
            // A sender that is already set is never overwritten.
            if (connector is null || connector.sender != null) 
                return;
            var serviceAccount = await this.GetServiceAccountAsync(tenant);
            await this.requestService.UpdateAsync(connector.objectPath, new mailConnector()
            {
                disabled = false,
                sender = serviceAccount
            });
        }

        private async Task<string?> GetServiceAccountAsync(GraphObject tenant)
        {
            var serviceAccount = await this.requestService.SearchFirstAsync(new[] { tenant.GetObjectPath(), "credentials" });
            // Yields null when the tenant has no credentials, and in that case the mail connector
            // is still updated, with a null sender.
            return serviceAccount?.GetName();
        }

        /// <summary>
        /// Filters the connector collection by exact objectType and returns only the first match,
        /// or null when none exists.
        /// </summary>
        private Task<T?> FindConnectorAsync<T>(string type) where T : GraphObject, new() =>
            this.requestService.SearchFirstAsync<T>(GraphPath.AlertConnectors, null,
                new QueryOption[] { new FilterOption($"objectType eq '{type}'") }, ExecutionFlow.None, null);
    }

}
