/*
 * Keeps the effectiveFilter value on alert rule actions in step with their settings. Create and
 * update requests for rule entities recompute the filter of every enabled action before the
 * request proceeds, and any failure becomes a BadRequestException naming the action. When a
 * managed system is updated or deleted, every rule holding a rollback action is re-read, its
 * enabled actions are recomputed, and only rules whose filters changed are patched back, with
 * errors logged rather than thrown. ProcessActionFiltersAsync is the shared step: it writes the
 * new filter onto the action object and reports whether the value changed.
 */
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Microsoft.OData.Edm;

using log4net;

using Microsoft.Extensions.Primitives;
using MoreLinq;
using Resources = Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Alerting.Policies
{
	using Alerting = Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
	using Jobs = Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

	/// <summary>
	/// The alert action effective filter policy. <br/>
	/// </summary>
	internal sealed class RuleFilterPolicy : Policy.Contracts.Policy, IManagementSystemCache
	{

		private readonly IEdmEntityType ruleType;
		private readonly IRequestService requestService;
		private readonly IAnnotationHelper annotationHelper;
		private readonly ISystemAccounts systemAccounts;
		private readonly IPrincipalLookupService principalLookup;
		public RuleFilterPolicy(ILog logger, IRequestService requestService, IAnnotationHelper annotationHelper, ISystemAccounts systemAccounts, IPrincipalLookupService principalLookup, ISchema schema) : base(logger, PolicyType.Rule, BuiltinPolicyId.RuleFilter)
		{
			ruleType = (IEdmEntityType)schema.GetEntityType("cyverex.graph.alertRule");
			this.annotationHelper = annotationHelper;
			this.requestService = requestService;
			this.principalLookup = principalLookup;
			this.systemAccounts = systemAccounts;
		}

		public override async Task PreCreateAsync(CreateRequest request)
		{
			if (request.EntityType!.IsOrInheritsFrom(ruleType) && request.Item.GetAsGraphCollection(nameof(Alerting.alertRule.actions)) is { } actions)
			{
				await ProcessActionsAsync(actions.ToList());
			}
		}

		public override async Task PreModifyAsync(ModifyRequest request)
		{
			// Only UpdateEntityRequest carries an item to inspect, so other modify requests pass
			// through without any recompute.
			if (request.EntityType!.IsOrInheritsFrom(ruleType)
				&& request is UpdateEntityRequest update
				&& update.Item.GetAsGraphCollection(nameof(Alerting.alertRule.actions)) is { } actions)
			{
				await ProcessActionsAsync(actions.ToList());
			}
		}

		public void OnUpdate(object sender, ManagedSystemUpdateArgs args)
		{
			// Blocks the event handler until the full rescan finishes; the event arguments are not
			// used, so update and delete trigger the same rescan of all rules.
			Common.Contracts.Extensions.AsyncHelper.Run(() => UpdateRollbackActionsAsync());
		}

		public void OnDelete(object sender, ManagedSystemUpdateArgs args)
		{
			Common.Contracts.Extensions.AsyncHelper.Run(() => UpdateRollbackActionsAsync());
		}

		private async Task UpdateRollbackActionsAsync()
		{
			try
			{
				// Selects rules with at least one rollback action; only actions and objectPath are
				// fetched, and objectPath is the target of the later patch.
				var qo = new FilterOption("actions/any(x:x/objectType eq 'cyverex.graph.rollbackActionConfig')");
				var rules = await requestService.SearchAllAsync<Alerting.alertRule>(GraphPath.AlertRules, new[] { nameof(Alerting.alertRule.actions), nameof(Jobs.rule.objectPath) }, new[] { qo });
				foreach (var rule in rules.Where(r => r.actions != null))
				{
					var updated = false;
					var actions = rule.actions!.Where(a => !a.disabled);
					foreach (var action in actions)
					{
						try
						{
							// The call sits before the OR so it runs for every action even after
							// an earlier one has already set updated.
							updated = await ProcessActionFiltersAsync(action) || updated;
						}
						catch (Exception ex)
						{
							// A failure on one action is logged and the rest of the rule's actions
							// are still processed.
							logger.Warn($"Failed to process rollback action {action?.name}: {ex.Message}");
						}
					}
					if (updated)
					{
						try
						{
							var patch = new Schema.Contracts.Models.GraphObject();
							// The patch carries the whole actions collection, so disabled actions
							// are written back unchanged alongside the recomputed ones.
							patch.Set(nameof(Alerting.alertRule.actions), rule.actions);
							await requestService.UpdateAsync(rule.objectPath, patch);
						}
						catch (Exception ex)
						{
							logger.Warn($"Failed to update rollback actions: {ex.Message}");
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Warn($"Failed to update rollback actions: {ex.Message}");
			}
		}

		private async Task ProcessActionsAsync(List<Schema.Contracts.Models.GraphObject> actions)
		{
			foreach (var action in actions.Where(a => !a.IsDisabled()))
			{
				try
				{
					await ProcessActionFiltersAsync(action);
				}
				catch (Exception ex)
				{
					// The error names the action by its name, or by the display name of its object
					// type when it has no name.
					throw new BadRequestException(string.Format(Resources.Errors.Alerting_ActionValidationFailed, action.GetName() ?? annotationHelper.GetDisplayName(action.GetObjectType()), ex.Message));
				}
			}
		}

		private async Task<bool> ProcessActionFiltersAsync(Schema.Contracts.Models.GraphObject action)
		{
			// Compute the new effective filter
			List<string> filters = new();
			var additionalFilter = action.Get<string>(nameof(Alerting.alertRuleActionConfig.additionalFilter));
			if (!string.IsNullOrEmpty(additionalFilter))
			{
				filters.Add(additionalFilter);
			}

			// Auto-rollback additions
			if (action.GetObjectType().Equals("cyverex.graph.rollbackActionConfig", StringComparison.OrdinalIgnoreCase))
			{

				var accounts = new List<Configuration.Contracts.PrincipalLookupResult>();
				// ignoreServiceAccounts defaults to false when absent, so system accounts are only
				// excluded on request.
				if (action.Get(nameof(Alerting.rollbackActionConfig.ignoreServiceAccounts), false))
				{
					accounts.AddRange(await systemAccounts.GetAccountsAsync());
				}
				var ignoredAccounts = action.Get<IEnumerable<string>>(nameof(Alerting.rollbackActionConfig.ignoredAccounts), null);
				if (ignoredAccounts != null && ignoredAccounts.Any())
				{
					// Names already gathered, compared by exact Name match, are not looked up
					// again.
					foreach (var name in ignoredAccounts.Where(_ => !accounts.Any(a => a.Name == _)))
					{
						accounts.Add(await LookupUserAsync(name));
					}
				}
				if (accounts.Any())
				{
					// Each account then adds an exclusion term, e.g. Id "S-1" and Name "o'brien"
					// give InitiatorId ne 'S-1' and InitiatorName ne 'o''brien', with the property
					// names coming from HistoryRecordProps.
					filters.Add($"{HistoryRecordProps.InitiatorName} ne null");
					accounts.DistinctBy(a => a.Name).ForEach(a =>
						filters.Add($"{HistoryRecordProps.InitiatorId} ne '{EscapeLiteral(a.Id)}' and {HistoryRecordProps.InitiatorName} ne '{EscapeLiteral(a.Name)}'"));
				}
			}
			var oldEffectiveFilter = action.Get<string>(nameof(Alerting.alertRuleActionConfig.effectiveFilter), null);
			string? effectiveFilter = null;
			if (filters.Any())
			{
				// With no filters the result stays null, which clears any previous effective
				// filter; a single filter is used as is, and several are combined with Filter.And.
				effectiveFilter = filters.Count() > 1 ? Filter.And(filters) : filters.FirstOrDefault();
			}
			action.Set(nameof(Alerting.alertRuleActionConfig.effectiveFilter), effectiveFilter, true);
			// Compared by string value, so an action that had no filter and still has none is
			// reported unchanged.
			var updated = oldEffectiveFilter != effectiveFilter;
			if (updated)
			{
				logger.Debug($"Updating action effective filter '{oldEffectiveFilter}' to '{effectiveFilter}'");
			}
			return updated;
		}

		private static string? EscapeLiteral(object? value)
		{
			// Doubles single quotes so a value can sit inside a quoted filter literal; a null
			// value yields null.
			return value?.ToString()?.Replace("'", "''");
		}

		private async Task<Configuration.Contracts.PrincipalLookupResult> LookupUserAsync(string name)
		{
			try
			{
				// The Windows lookup is tried first; if it fails, NetBIOS-style names rethrow its
				// exception, while other names fall back to the Azure lookup, whose own failure
				// propagates to the caller.
				return await principalLookup.LookupWindowsUserAsync(name);
			}
			catch (Exception ex)
			{
				logger.Warn($"Failed to lookup {name} : {ex.Message}");
				if (name.IsNetbiosName())
				{
					throw;
				}
			}
			return await principalLookup.LookupAzureUserAsync(name);
		}
	}
}
