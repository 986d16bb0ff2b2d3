/*
 * Rejects deletion of built-in entities belonging to a fixed set of schema types and their type
 * hierarchies. Before a delete, the target is fetched and its "builtIn" flag checked. When the
 * flag is set, the request fails with a localized message naming the item. Modification currently
 * passes through without any check.
 */
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using MoreLinq;

namespace Cyverex.ServiceManager.Configuration.Policies
{
    internal sealed class SystemEntityPolicy : Policy.Contracts.Policy
    {
        private readonly IRequestService requestService;
        /// <summary>
        /// Filled only in the constructor, with every type that the hierarchy lookup returns for
        /// each listed name. Membership is then a single set check per request.
        /// </summary>
        private readonly HashSet<IEdmEntityType> systemTypes = new();
        public SystemEntityPolicy(log4net.ILog logger, ISchema schema, IRequestService requestService) : base(logger, PolicyType.Write, BuiltinPolicyId.ManagedSystems)
        {
            this.requestService = requestService;
            AddEntityType("cyverex.graph.rule", schema);
            AddEntityType("cyverex.graph.savedQuery", schema);
            AddEntityType("cyverex.graph.componentSettings", schema);
            AddEntityType("cyverex.graph.partition", schema);
            AddEntityType("cyverex.graph.statisticsCounter", schema);
            AddEntityType("cyverex.graph.alertConnector", schema);
            AddEntityType("cyverex.graph.alertRule", schema);
            AddEntityType("cyverex.graph.retentionRule", schema);
            AddEntityType("cyverex.graph.archiveDatabase", schema);
        }

        public override Task PreDeleteAsync(DeleteRequest request)
        {
            return CheckSystemEntityAsync(request);
        }

        public override Task PreModifyAsync(ModifyRequest request)
        {
            return Task.CompletedTask; // Disable policy because some tasks currently modify system entities.
        }

        private async Task CheckSystemEntityAsync(Request request)
        {
            // Requests for types outside the set pass without fetching anything.
            if (systemTypes.Contains(request.EntityType))
            {
                // Only the flag and the fields used in the error message are requested.
                var entity = await requestService.TryGetAsync(request.Path.ToString(true), new[] { "builtIn", "objectName", "objectType", "displayType" });
                // A missing entity, or one whose "builtIn" is absent or false, lets the request
                // proceed.
                if (entity?.Get("builtIn", false) == true)
                {
                    // Deleted requests get the delete message. Modified requests, and any other
                    // request type, get the modify message.
                    var errorMessage = request.Type switch
                    {
                        RequestType.Modified => Errors.Configuration_SystemItemModifyViolation,
                        RequestType.Deleted => Errors.Configuration_SystemItemDeleteViolation,
                        _ => Errors.Configuration_SystemItemModifyViolation,
                    };
                    // The message is formatted with the entity's display type as the first
                    // argument and its object name as the second.
                    throw new NotAllowedException(string.Format(errorMessage, entity.GetDisplayType(), entity.GetObjectName()));
                }
            }
        }

        private void AddEntityType(string typeName, ISchema schema)
        {
            // Each type returned for the named type is cast to IEdmEntityType and added to
            // systemTypes.
            schema
                .GetTypeHierarchy(schema.GetEntityType(typeName), true).ForEach(c => systemTypes.Add((c as IEdmEntityType)!));
        }
    }
}
