/*
 * Manages risk-assessment alerts and their rules through the request service. It can resolve or
 * dismiss alerts, exclude an alert's target from its rule, run a remediation script action, or
 * disable a rule. Each single-alert operation takes an optional ThreatCheckResult; when none is
 * passed, CheckAlertStateAsync builds one by loading the alert, its effective rule, the rule's
 * exclusions and the target's management system. Bulk operations build a filter string and send
 * it, with the new status, to an update-with-precondition graph action. Only the injected services
 * are held, set once in the constructor.
 */
using Cyverex.ServiceManager.Alerting;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Scripting.Contracts;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.RiskAssessment;

public class RiskService : IRiskService
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IScriptingService scriptingService;
    private readonly IAlertRulesService rulesService;
    private readonly IManagementSystems managementSystems;

    public RiskService(
        ILog logger,
        IAlertRulesService rulesService,
        IManagementSystems managementSystems,
        IScriptingService scriptingService,
        IRequestService requestService)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.rulesService = rulesService;
        this.scriptingService = scriptingService;
        this.managementSystems = managementSystems;
    }

    /// <summary>
    /// Returns silently when the alert does not exist. An already resolved alert raises
    /// ConflictException. Otherwise only the status field is patched.
    /// </summary>
    public async Task ResolveAlertAsync(string alertId, ThreatCheckResult checkResult = null)
    {
        if (logger.IsWarnEnabled)
            logger.Warn($"Resolving alert {alertId}");

        if (checkResult is null)
            checkResult = await CheckAlertStateAsync(alertId);

        if (!checkResult.Exists)
            return;

        if (checkResult.Resolved)
        {
            throw new ConflictException(Errors.Alerting_RiskResolved);
        }

        var patch = new riskAlert()
        {
            status = alertStatus.resolved
        };

        await requestService.UpdateAsync(GraphPath.Build(GraphPath.RiskAssessmentAlerts, alertId), patch);
    }

    public async Task DimissAlertAsync(string alertId, ThreatCheckResult checkResult = null)
    {
        if (logger.IsWarnEnabled)
            logger.Warn($"Dismmissing alert {alertId}");

        if (checkResult is null)
            checkResult = await CheckAlertStateAsync(alertId);

        if (!checkResult.Exists)
            return;

        // Unlike resolving, dismissing an already dismissed alert is a silent no-op rather than a
        // conflict.
        if (checkResult.Dismissed)
            return;

        var patch = new riskAlert()
        {
            status = alertStatus.dismissed
        };

        await requestService.UpdateAsync(GraphPath.Build(GraphPath.RiskAssessmentAlerts, alertId), patch);
    }

    /// <summary>
    /// Affects only alerts of this rule that are still in status new; see UpdateRuleAlertsAsync.
    /// </summary>
    public Task ResolveAlertsAsync(string ruleId)
    {
        return UpdateRuleAlertsAsync(ruleId, alertStatus.resolved);
    }

    public Task DismissAlertsAsync(string ruleId)
    {
        return UpdateRuleAlertsAsync(ruleId, alertStatus.dismissed);
    }

    public Task ResolveAlertsAsync(IEnumerable<string> alertIds)
    {
        // A null or empty list sends no request at all.
        if (alertIds is null || !alertIds.Any())
            return Task.CompletedTask;

        // Each id is quoted with embedded single quotes doubled before the clauses are OR-ed
        // together, so O'Hara becomes id eq 'O''Hara'.
        var filter = Filter.Or(alertIds.Select(a => $"id eq '{a?.Replace("'", "''")}'"));

        return UpdateAlertsAsync(filter, alertStatus.resolved);
    }

    /// <summary>
    /// Does nothing when the alert is missing or has no risk-assessment rule. If the target is
    /// already excluded it throws ConflictException, naming the target by objectName and falling
    /// back to its id.
    /// </summary>
    public async Task ExcludeTargetAsync(string alertId, ThreatCheckResult checkResult = null)
    {
        if (checkResult is null)
            checkResult = await CheckAlertStateAsync(alertId);

        if (!checkResult.Exists || checkResult.RiskRule is null)
            return;

        if (checkResult.TargetExcluded)
        {
            throw new ConflictException(Errors.Alerting_RiskTargetExcluded
                .SafeFormat(checkResult.TargetObject?.objectName ?? checkResult.TargetObject?.id));
        }

        if (logger.IsWarnEnabled)
            logger.Warn($"Excluding target {checkResult.TargetObject} for alert {alertId}");

        var exclusion = new riskExclusionItem()
        {
            entity = checkResult.TargetObject,
            system = checkResult.TargetSystem,
        };

        // ExcludedItems is the rule's current exclusion list, so the new entry is appended to it.
        // The whole array is then written back, because the update replaces the rule's exclusions
        // property.
        var data = checkResult.ExcludedItems.Append(exclusion).ToArray();

        var requestObject = new GraphObject();

        requestObject.Set(nameof(riskAssessmentAlertRule.exclusions).Camelize(), data?.ToArray());

        // The patch goes to the rule found through checkResult.RuleId, not to the alert. The
        // exclusion therefore covers every later alert of that rule for this target.
        await requestService.UpdateAsync(GraphPath.Build(GraphPath.RiskAssessmentRules, checkResult.RuleId), requestObject);
    }

    public async Task ExecuteActionAsync(string alertId, string actionName, ThreatCheckResult checkResult = null)
    {
        if (checkResult is null)
            checkResult = await CheckAlertStateAsync(alertId);

        if (!checkResult.Exists)
            return;

        // Only script actions whose purpose includes the remediation flag are candidates. If the
        // rule has none, the method returns without error.
        var remediations = checkResult.RiskRule?.scriptActions
            ?.Where(a => a.purpose.HasFlag(scriptActionPurpose.remediation));

        if (!(remediations?.Any() ?? false))
            return;

        // The lookup tries name first, then displayName, then description, and the first match
        // wins. For example, an action whose displayName equals actionName is chosen over one
        // whose description does.
        var descriptor = remediations.FirstOrDefault(a => a.name.Is(actionName))
            ?? remediations.FirstOrDefault(a => a.displayName.Is(actionName))
            ?? remediations.FirstOrDefault(a => a.description.Is(actionName));

        if (descriptor is null)
            throw new NotFoundException();

        // Runs the function named by the descriptor's name (whichever field matched) from the
        // effective rule's script. The alert is passed as the argument "alert".
        await scriptingService.ExecuteFunctionAsync(
            checkResult.EffectiveRule.Script,
            checkResult.EffectiveRule.Id,
            descriptor.name,
            checkResult.Alert,
            "alert");
    }

    /// <summary>
    /// Returns a result with only AlertId and a null Alert when the alert is not found. The rule is
    /// looked up only when RuleId is non-empty, and the rule-derived fields stay unset without one.
    /// </summary>
    public async Task<ThreatCheckResult> CheckAlertStateAsync(string alertId)
    {
        var result = new ThreatCheckResult()
        {
            AlertId = alertId
        };

        var alert = await requestService.TryGetAsync<riskAlert>(GraphPath.Build(GraphPath.RiskAssessmentAlerts, alertId));

        result.Alert = alert;

        if (result.Alert is null)
            return result;

        if (!result.RuleId.IsEmpty())
        {
            result.EffectiveRule = await rulesService.GetRuleAsync(result.RuleId);
        }

        var mayBeRule = result.EffectiveRule?.Rule;

        if (mayBeRule is not null)
        {

            // Converting to the derived type and storing it on originatingAlertingRule means the
            // alert passed to a script in ExecuteActionAsync carries its rule.
            var rule = mayBeRule.ToDerivedType<riskAssessmentAlertRule>();

            result.Alert.originatingAlertingRule = rule;
            result.RiskRule = rule;
            result.RemediationDescription = rule.Get<string>("remediation");
            // A rule without exclusions yields an empty array, so ExcludeTargetAsync can append
            // without a null check.
            result.ExcludedItems = rule.GetAsGraphCollection<riskExclusionItem>(nameof(riskAssessmentAlertRule.exclusions).Camelize())
                ?? Array.Empty<riskExclusionItem>();

            if (result.Alert.targetObject is not null)
            {
                result.TargetObject = result.Alert.targetObject.ToSoftLink();

                // The management system is resolved only when the target has an objectPath. An
                // unknown path leaves TargetSystem null.
                if (!result.Alert.targetObject.objectPath.IsEmpty())
                {
                    var targetSystem = await managementSystems
                        .TryGetSystemByEntityPathAsync(result.Alert.targetObject.objectPath);

                    if (targetSystem is not null)
                    {
                        result.TargetSystem = targetSystem.ToSoftLink();
                    }
                }

                // TargetExcluded is computed only when the alert has a target object; otherwise it
                // keeps its default.
                result.TargetExcluded = result.ExcludedItems.IsExcluded(result.Alert.targetObject);
            }
        }

        return result;
    }

    public Task DisableRuleAsync(string ruleId)
    {
        if (logger.IsWarnEnabled)
            logger.Warn($"Disabling rule: {ruleId}");

        var requestObject = new GraphObject();

        // Sets the rule's disabled flag only; its existing alerts are left as they are.
        requestObject.Set("disabled", true);

        return requestService.UpdateAsync(GraphPath.Build(GraphPath.RiskAssessmentRules, ruleId), requestObject);
    }

    private Task UpdateRuleAlertsAsync(string ruleId, alertStatus status)
    {
        if (logger.IsWarnEnabled)
            logger.Warn($"Updating all open alerts. Rule: {ruleId} Status: {status}");

        // Restricts the update to alerts still in status new for this rule, with quotes in ruleId
        // doubled. For example, rule r'1 gives status eq 'new' and ruleId eq 'r''1'.
        var preCondition = $"{nameof(alert.status)} eq '{alertStatus.@new}' and {nameof(alert.ruleId)} eq '{ruleId?.Replace("'", "''")}'";

        return UpdateAlertsAsync(preCondition, status);
    }

    private async Task UpdateAlertsAsync(string filter, alertStatus status)
    {
        var requestObject = new GraphObject();

        // The patch carries only the camel-cased status field, so the other fields of the matching
        // alerts are left unchanged.
        requestObject.Set(nameof(riskAlert.status).Camelize(), status);

        var actionArguments = new Dictionary<string, object>()
        {
            { "object", requestObject },
            { "preCondition", filter },
        };

        // The graph action applies the patch to every alert matching the precondition filter and
        // runs with the sequential execution flow.
        await requestService
            .ExecuteActionAsync(GraphPath.Build(GraphPath.RiskAssessmentAlerts, "cyverex.graph.updateWithPreCondition"),
                actionArguments,
                ExecutionFlow.Sequential);
    }
}
