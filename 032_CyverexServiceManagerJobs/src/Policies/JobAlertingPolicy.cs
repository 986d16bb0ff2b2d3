/*
 * A post-execution policy, marked obsolete, that watches writes to jobExecutionHistoryItem
 * entities and asks the alert rules to apply to the single item written. A create starts this when
 * startedDateTime is set, and an update starts it when stoppedDateTime is set. Both send the same
 * "cyverex.graph.apply" action with an id filter and the object type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Jobs.Policies
{
    [System.Obsolete]
    internal sealed class JobAlertingPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType instanceType;
        private readonly IRequestService requestService;

        public JobAlertingPolicy(ILog logger, IRequestService requestService, ISchema schema)
            : base(logger, Policy.Contracts.PolicyType.PostExcecution, Policy.Contracts.BuiltinPolicyId.JobAlerting)
        {
            this.instanceType = schema.GetEntityType("cyverex.graph.jobExecutionHistoryItem");
            this.requestService = requestService;
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            // Only updates are handled here. The entity type is compared by reference to the type
            // resolved in the constructor, and all other requests pass through untouched.
            if (!(request is UpdateEntityRequest) ||
                request.EntityType != this.instanceType)
            {
                return;
            }

            var updateRequest = request as UpdateEntityRequest;
            if (updateRequest.Item.IsValueSet("stoppedDateTime"))
            {
                // The id comes from the last key of the request path. For a key of 42, the filter
                // becomes id eq '42'.
                var additionalFilter = $"id eq '{request.Path.LastKey}'";
                var parameters = new Dictionary<string, object>
                {
                    { "additionalFilter", additionalFilter },
                    { "objectType", "cyverex.graph.jobExecutionHistoryItem" }
                };
                await this.requestService.ExecuteActionAsync(new[] { GraphPath.AlertRules, "cyverex.graph.apply" }, parameters);
            }
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType != this.instanceType)
            {
                return;
            }

            if (request.Item.IsValueSet("startedDateTime"))
            {
                // The id is taken from the response item and not the request path, since the
                // create path reads it only after the item exists.
                var response = request.GetResponse();
                var additionalFilter = $"id eq '{response.Item.GetId()}'";
                var parameters = new Dictionary<string, object>
                {
                    { "additionalFilter", additionalFilter },
                    { "objectType", "cyverex.graph.jobExecutionHistoryItem" }
                };
                await this.requestService.ExecuteActionAsync(new[] { GraphPath.AlertRules, "cyverex.graph.apply" }, parameters);
            }
        }
    }
}
