namespace Cyverex.ServiceManager.Cache
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using EnsureThat;
    using log4net;
    using Microsoft.OData.Edm;

    using Cyverex.ServiceManager.Configuration.Contracts;
    using Cyverex.ServiceManager.Configuration.Contracts.Providers;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;

    /// <summary>
    /// Defines the <see cref="ManagementSystemCachePolicy" />.
    /// </summary>
    internal sealed class ManagementSystemCachePolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Defines the managementSystems.
        /// </summary>
        private readonly IManagementSystems managementSystems;

        /// <summary>
        /// Defines the requestService.
        /// </summary>
        private readonly IRequestService requestService;

        /// <summary>
        /// Defines the managedTenantType.
        /// </summary>
        private readonly IEdmEntityType managedTenantType;

        /// <summary>
        /// Defines the connectionCredentialType.
        /// </summary>
        private readonly IEdmEntityType connectionCredentialType;

        /// <summary>
        /// Defines the managedPartitionType.
        /// </summary>
        private readonly IEdmEntityType managedPartitionType;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementSystemCachePolicy"/> class.
        /// </summary>
        /// <param name="logger">The logger<see cref="ILog"/>.</param>
        /// <param name="managementSystems">The managementSystems<see cref="IManagementSystems"/>.</param>
        /// <param name="requestService">The requestService<see cref="IRequestService"/>.</param>
        /// <param name="schema">The schema<see cref="ISchema"/>.</param>
        public ManagementSystemCachePolicy(
            ILog logger,
            IManagementSystems managementSystems,
            IRequestService requestService,
            ISchema schema)
            : base(logger, PolicyType.System, BuiltinPolicyId.ManagementSystemInvalidateCache)
        {
            // requestService is not checked; a null one makes credential lookups throw, which
            // GetCredSystemsAsync turns into an empty result.
            EnsureArg.IsNotNull(managementSystems, nameof(managementSystems));
            EnsureArg.IsNotNull(schema, nameof(schema));

            this.managementSystems = managementSystems;
            this.requestService = requestService;

            // Types are resolved once; the comparisons below are by reference to these schema
            // objects.
            managedTenantType = schema.GetEntityType("cyverex.graph.managedTenant");
            connectionCredentialType = schema.GetEntityType("cyverex.graph.connectionCredential");
            managedPartitionType = schema.GetEntityType("cyverex.graph.managedPartition");
        }

        /// <summary>
        /// The PostCreateAsync.
        /// </summary>
        /// <param name="request">The request<see cref="CreateRequest"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public override async Task PostCreateAsync(CreateRequest request)
        {
            // Tenants and partitions match their exact type, while credentials below also match
            // derived types.
            if (request.EntityType == managedPartitionType || request.EntityType == managedTenantType)
            {
                var id = request.CreatedEntity?.GetId();
                logger.Info("Managed system post creation. Id: " + id);
                await managementSystems.OnUpdateManagementSystem(new ManagedSystemUpdateArgs(id));
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(connectionCredentialType))
            {
                logger.Info($"Connection credential post creation. Id: {request?.Id}");

                // The credential is looked up by its created id; an entity without one gives no
                // systems and no notifications.
                var connectedSystems = await GetCredSystemsAsync(this.requestService, request.CreatedEntity?.GetId());
                foreach (var id in connectedSystems.Select(x => x.GetId()))
                {
                    await managementSystems.OnUpdateManagementSystem(new ManagedSystemUpdateArgs(id));
                }
            }
        }

        /// <summary>
        /// The PostModifyAsync.
        /// </summary>
        /// <param name="request">The request<see cref="ModifyRequest"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public override async Task PostModifyAsync(ModifyRequest request)
        {
            var updates = new List<ManagedSystemUpdateArgs>();
            if (request.EntityType == managedTenantType || request.EntityType == managedPartitionType)
            {
                if (request is UpdateEntityRequest updateRequest)
                {
                    updates.Add(new ManagedSystemUpdateArgs(updateRequest.EntityId));
                }
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(connectionCredentialType))
            {
                if (request is LinkRequest linkRequest)
                {
                    // Only links from a tenant's "credentials" property or a partition's
                    // "credential" property refresh a system; the names are compared ignoring
                    // case.
                    if ((linkRequest.LeftEntityType == managedTenantType && linkRequest.PropertyName.Equals("credentials", StringComparison.OrdinalIgnoreCase))
                    || (linkRequest.LeftEntityType == managedPartitionType && linkRequest.PropertyName.Equals("credential", StringComparison.OrdinalIgnoreCase)))
                    {
                        updates.Add(new ManagedSystemUpdateArgs(linkRequest.LeftId, linkRequest.RightId));
                    }
                }
                else if (request is UpdateEntityRequest)
                {
                    // The credential id is taken from the request path, the last key of the
                    // credential type.
                    var credentialId = request.Path.LastKeyByType(connectionCredentialType);
                    if (!string.IsNullOrEmpty(credentialId))
                    {
                        var managementSystemEntities = await GetCredSystemsAsync(this.requestService, credentialId);
                        if (managementSystemEntities.Any())
                        {
                            updates.AddRange(managementSystemEntities.Select(x => new ManagedSystemUpdateArgs(x.GetId(), credentialId)));
                        }
                        else
                        {
                            // A credential with no connected systems is still reported, with a
                            // null system id, so its own cached data is refreshed.
                            updates.Add(new ManagedSystemUpdateArgs(null, credentialId));
                        }    
                    }
                }
            }

            foreach (var update in updates)
            {
                // Notifications are awaited one at a time, in the order collected; a failure stops
                // the rest.
                if (update != null)
                {
                    await managementSystems.OnUpdateManagementSystem(update);
                }
            }
        }

        /// <summary>
        /// The PreDeleteAsync.
        /// </summary>
        /// <param name="request">The request<see cref="DeleteRequest"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public override async Task PreDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType.IsEqualOrDerivedFrom(connectionCredentialType))
            {
                logger.Info("Connection credential pre deletion cleanup. Id: " + request.EntityId);

                // The connected systems must be read before deletion, because the credential's
                // relation cannot be queried afterwards; they are handed to PostDeleteAsync
                // through the request's policy data.
                var policyData = new GraphObject();
                policyData.Set("connectedSystems", await GetCredSystemsAsync(this.requestService, request.EntityId));
                request.SetPolicyData(Id, policyData);
            }
        }

        /// <summary>
        /// The PostDeleteAsync.
        /// </summary>
        /// <param name="request">The request<see cref="DeleteRequest"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType == managedTenantType)
            {
                logger.Info("Tenant post deletion cleanup. Tenant Id: " + request.EntityId);
                await managementSystems.OnDeleteManagementSystem(new ManagedSystemUpdateArgs(request.EntityId));
            }
            else if (request.EntityType == managedPartitionType)
            {
                logger.Info("AD domain post deletion cleanup. Id: " + request.EntityId);
                await managementSystems.OnDeleteManagementSystem(new ManagedSystemUpdateArgs(request.EntityId));
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(connectionCredentialType))
            {
                logger.Info("Connection credential post deletion cleanup. Id: " + request.EntityId);
                // The credential id itself is passed as the system id so entries keyed by it are
                // dropped as well.
                await managementSystems.OnDeleteManagementSystem(new ManagedSystemUpdateArgs(request.EntityId));

                // Without the data saved in PreDeleteAsync, only the credential itself is
                // notified.
                if (request.GetPolicyData(Id) is GraphObject policyData)
                {
                    var connectedSystemEntities = policyData.GetAsGraphCollection("connectedSystems");
                    if (connectedSystemEntities != null)
                    {
                        foreach (var id in connectedSystemEntities.Select(x => x.GetId()))
                        {
                            await managementSystems.OnDeleteManagementSystem(new ManagedSystemUpdateArgs(id));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The GetCredSystemsAsync.
        /// </summary>
        /// <param name="requestService">The requestService<see cref="IRequestService"/>.</param>
        /// <param name="id">The id<see cref="string"/>.</param>
        /// <returns>The <see cref="Task{IEnumerable{GraphObject}}"/>.</returns>
        private static async Task<IEnumerable<GraphObject>> GetCredSystemsAsync(IRequestService requestService, string id)
        {
            // Null or empty ids skip the query and give an empty result.
            if (string.IsNullOrEmpty(id))
            {
                return Enumerable.Empty<GraphObject>();
            }

            try
            {
                // Only name, type and id are requested, which is all the callers read.
                return await requestService.SearchAllAsync(
                    GraphPath.Build(
                        GraphPath.Credentials,
                        id,
                        "connectedSystems"),
                    new[] { "objectName", "objectType", "id" });
            }
            catch
            {
                return Enumerable.Empty<GraphObject>();
            }
        }
    }
}
