/*
 * Validation policy that hands retention rules to the retention service before they are created or
 * modified. A create is validated from the request item as sent. For an update, the stored rule is
 * read internally, the request's changes are merged onto it, and the merged rule is validated.
 * That update path runs only when path, filter or retentionPolicy is among the set properties.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Retention.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;

namespace Cyverex.ServiceManager.Retention.Policies;

public sealed class RetentionRulePolicy : Policy.Contracts.Policy
{
    public RetentionRulePolicy(log4net.ILog logger, ISchema schema, IRetentionService retentionService, IRequestService requestService) : base(logger, PolicyType.Validation, BuiltinPolicyId.RetentionRules)
    {
        this.schema = schema;
        this.requestService = requestService;
        this.retentionService = retentionService;

        // Resolved once. Requests are matched against it by reference in IsRetentionRuleRequest.
        retentionRuleType = schema.GetEntityType("cyverex.graph.retentionRule");
    }

    public override async Task PreCreateAsync(CreateRequest request)
    {
        if (IsRetentionRuleRequest(request))
        {
            var rule = request.Item.ToDerivedType<retentionRule>(schema);

            await retentionService.ValidateRuleAsync(rule);
        }
    }

    public override async Task PreModifyAsync(ModifyRequest request)
    {
        if (IsRetentionRuleRequest(request))
        {
            // Modify requests for this entity type that are not entity updates skip validation
            // here.
            if (request is UpdateEntityRequest updateEntityRequest)
            {
                var entity = updateEntityRequest.Item;

                // Updates that set only other properties, such as action, are not revalidated.
                if (entity.IsAnySet(new[] { nameof(retentionRule.path), nameof(retentionRule.filter), nameof(retentionRule.retentionPolicy)}))
                {
                    var rule = await requestService.GetAsync(request.Path.ToString(true), null, null, ExecutionFlow.Internal); // Get full options from DB.

                    // Example: an update that sets only filter is merged onto the stored path and
                    // retentionPolicy, so the validator sees all three values together.
                    rule.Merge(entity, true); // Apply changes

                    await retentionService.ValidateRuleAsync(rule.ToDerivedType<retentionRule>(schema));
                }
            }
        }
    }

    private bool IsRetentionRuleRequest(Request request)
    {
        return request.EntityType == retentionRuleType;
    }

    private readonly ISchema schema;
    private readonly Microsoft.OData.Edm.IEdmEntityType retentionRuleType;
    private readonly IRequestService requestService;
    private readonly IRetentionService retentionService;
}
