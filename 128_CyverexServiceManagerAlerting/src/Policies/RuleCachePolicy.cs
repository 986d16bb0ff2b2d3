/*
 * Keeps the alert rule cache held by IAlertRulesService in step with stored data by calling
 * ResetAsync after a create, modify or delete that could change what the cache holds.
 * IsCacheAffected makes the call: requests on the alert rule type or its subtypes count unless
 * every touched property is run state, while requests on other types count only when the type is
 * in affectingTypes, which is the saved query type's hierarchy. Link requests on rules always
 * reset, and deletes of rules or affecting types reset too because they pass no property list.
 */
using System.Collections;

using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.OData.Edm;


namespace Cyverex.ServiceManager.Alerting.Policies
{
	internal sealed class RuleCachePolicy : Policy.Contracts.Policy
	{
		private readonly IEdmEntityType ruleType;
		private readonly IAlertRulesService rulesService;
		private readonly HashSet<string> ruleExecutionProps;
		private readonly HashSet<IEdmEntityType> affectingTypes;

		public RuleCachePolicy(log4net.ILog logger, ISchema schema, IAlertRulesService rulesService)
			: base(logger, PolicyType.Default, BuiltinPolicyId.RuleCache)
		{
			this.rulesService = rulesService;
			ruleType = schema.GetEntityType("cyverex.graph.alertRule");
			// The run state a rule's executions write back; changing only these keeps the cache.
			ruleExecutionProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{
				"executionState", "lastExecutionResult", "lastRunDateTime", "lastCompletionDateTime",
				"lastInstanceId", "lastInstance", "openAlertCount", "executionStats", "lastModifiedDateTime"
			};
			// The cached rules carry their saved query's filter.
			affectingTypes = new HashSet<IEdmEntityType>();
			// Built once here, so later schema changes to the saved query hierarchy are not seen
			// until a new instance is made.
			AddAffectingTypes(schema.GetEntityType("cyverex.graph.savedQuery"), schema);
		}

		public override async Task PostCreateAsync(CreateRequest request)
		{
			if (IsCacheAffected(request, request.Item?.GetPropertyNames()))
			{
				await rulesService.ResetAsync();
			}
		}

		public override async Task PostModifyAsync(ModifyRequest request)
		{
			if (request is LinkRequest && request.EntityType!.IsOrInheritsFrom(ruleType))
			{
				await rulesService.ResetAsync();
			}
			else if (request is UpdateEntityRequest u && IsCacheAffected(request, u?.OriginalItem?.GetPropertyNames()))
			{
				await rulesService.ResetAsync();
			}
		}

		public override async Task PostDeleteAsync(DeleteRequest request)
		{
			// With no property list, deleting any rule always resets the cache.
			if (IsCacheAffected(request, null))
			{
				await rulesService.ResetAsync();
			}
		}

		private bool IsCacheAffected(Request request, IEnumerable<string>? affectedProps)
		{
			if (request.EntityType!.IsOrInheritsFrom(ruleType))
			{
				// A null list counts as affected; otherwise a reset is needed only if some
				// property lies outside the run-state set, e.g. {lastRunDateTime} gives nothing
				// after Except and keeps the cache, while {name, lastRunDateTime} leaves name and
				// resets it.
				return affectedProps == null || affectedProps.Except(ruleExecutionProps).Any();
			}
			else
			{
				// Exact set membership; entries come only from AddAffectingTypes.
				return affectingTypes.Contains(request.EntityType);
			}
		}

		private void AddAffectingTypes(IEdmEntityType type, ISchema schema)
		{
			// Only entity types from the schema's hierarchy for the given type are kept; UnionWith
			// ignores duplicates.
			affectingTypes.UnionWith(schema.GetTypeHierarchy(type, true).OfType<IEdmEntityType>());
		}
	}

}
