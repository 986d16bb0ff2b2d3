/*
 * Builds, caches and manages alert rules. GetRulesAsync serves the effective rules from a shared
 * cache entry and loads them under a single-permit semaphore when the entry is absent.
 * LoadRulesAsync fetches enabled action rules with their saved query and turns each into an
 * EffectiveAlertRule through AllocateEffectiveRuleAsync, which checks licensing, resolves path,
 * filter and script, and then indexes nested-type filter values. CreateRuleAsync assembles a new
 * rule for a saved query with a default set of action configs, and DeleteRuleAsync removes a rule
 * plus, on request, its alerts and saved query. ResetAsync only drops the cache entry, so the next
 * GetRulesAsync call reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Queries;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Scripting.Contracts;

namespace Cyverex.ServiceManager.Alerting
{
    /// <summary>
    /// Effective rules are built once per cache lifetime and shared by every caller;
    /// CreateRuleAsync and DeleteRuleAsync do not touch the cache, so callers need ResetAsync for
    /// changes to take effect before the entry expires.
    /// </summary>
    public class RulesService : IAlertRulesService
    {
        /// <summary>
        /// The one cache key read by GetRulesAsync and removed by ResetAsync; both must use the
        /// same value.
        /// </summary>
        private const string RulesCacheKey = "alertRules";

        /// <summary>
        /// Passed to SetAbsolute as the lifetime of the cached rule list, so a loaded list is
        /// reused for up to 60 minutes unless ResetAsync removes it first.
        /// </summary>
        private static readonly TimeSpan cacheTimeout = TimeSpan.FromMinutes(60);

        /// <summary>
        /// One permit means at most one caller runs LoadRulesAsync at a time; the rest wait and
        /// then read what it cached.
        /// </summary>
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);

        private readonly ILog logger;

        private readonly ISchema schema;

        private readonly ICacheService cacheService;

        private readonly IQueryFactory queryFactory;

        private readonly IRequestService requestService;

        private readonly IEdmEntityType recordType;

        private readonly IEdmEntityType riskRuleType;

        private readonly IRuntimeQuery runtimeQuery;

        private readonly IScriptingService scriptingService;

        private readonly IQueriesService queriesService;

        private readonly ILicenseCheck licenseCheck;

        public RulesService(ILog logger,
                            ISchema schema,
                            IRequestService requestService,
                            IScriptingService scriptingService,
                            IRuntimeQuery runtimeQuery,
                            IQueryFactory queryFactory,
                            IQueriesService queriesService,
                            ILicenseCheck licenseCheck,
                            ICacheService cacheService)
        {
            this.logger = logger;
            this.schema = schema;
            this.runtimeQuery = runtimeQuery;
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.cacheService = cacheService;

            this.scriptingService = scriptingService;
            this.queriesService = queriesService;
            this.licenseCheck = licenseCheck;

            // Both entity types are resolved once here and later compared with reference equality
            // against path and target types, so these names must match schema entries.
            this.recordType = schema.GetEntityType("cyverex.graph.historyRecord");
            this.riskRuleType = schema.GetEntityType("cyverex.graph.riskAssessmentAlertRule");
        }

        /// <summary>
        /// Resets the effective rules cache, so that the updated set of rules will be loaded the next time they are needed.
        /// </summary>
        public Task ResetAsync()
        {
            this.cacheService.Remove(RulesCacheKey);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets all rules.
        /// </summary>
        /// <returns>A collection of rules.</returns>
        public async Task<IEnumerable<EffectiveAlertRule>> GetRulesAsync()
        {
            // Fast path without the lock; a cached list, even an empty one, is returned directly
            // because only null counts as missing.
            var rules = this.cacheService.Get<IEnumerable<EffectiveAlertRule>>(RulesCacheKey);

            if (rules == null)
            {
                await this.locker.WaitAsync();

                try
                {
                    // Checked again inside the lock because another caller may have loaded and
                    // cached the rules while this one was waiting.
                    rules = this.cacheService.Get<IEnumerable<EffectiveAlertRule>>(RulesCacheKey);

                    if (rules == null)
                    {
                        // If loading throws, nothing is cached, the finally block still releases
                        // the permit, and the next call retries.
                        rules = await LoadRulesAsync();
                        this.cacheService.SetAbsolute(RulesCacheKey, rules, cacheTimeout);
                    }
                }
                finally
                {
                    this.locker.Release();
                }
            }

            return rules;
        }

        /// <summary>
        /// Gets the specified rule.
        /// </summary>
        /// <param name="id">Id of the rule.</param>
        /// <returns>Effective alert rule if found.</returns>
        public async Task<EffectiveAlertRule> GetRuleAsync(string id)
        {
            var rules = await GetRulesAsync();
            // Rules with a null Id never match; returns null when no rule has the given id.
            return rules.FirstOrDefault(a => a.Id?.IsIdEqual(id) == true);
        }

        /// <summary>
        /// Creates a new alert rule.
        /// </summary>
        /// <param name="path">Path of the target type.</param>
        /// <param name="query">Saved query.</param>
        /// <returns>Created alert rule.</returns>
        public async Task<alertRule> CreateRuleAsync(IRequestPath path, savedQuery query)
        {
            // ToList builds a new list, so adding the AlertType category below leaves the query's
            // own array unchanged.
            var categories = query.categories?.ToList() ?? new List<objectCategory>();

            // The action result is cast with as, so a result of any other type gives null and the
            // mail action is then created disabled.
            var mailConnector = (await this.requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.AlertConnectors, "cyverex.graph.getDefaultMailconnector")))
                as GraphObject;

            var channelsConnector = await GetConnectorAsync<teamsConnector>("cyverex.graph.teamsConnector");

            // The raise, Teams and mail actions come first, in that order; rollback actions are
            // appended after them only for history-record targets.
            var actions = new List<actionConfig>
            {
                AllocateRaiseAlertConfig(),
                AllocateTeamsAlertActionConfig(channelsConnector),
                AllocateMailAlertActionConfig(mailConnector)
            };

            var ruleObjectType = "cyverex.graph.alertRule";

            // History-record targets become change rules and get three extra rollback actions, all
            // created disabled.
            if (path.EntityType == this.recordType)
            {
                actions.Add(AllocateRollbackAlertConfig());
                actions.Add(AllocateRollbackTeamsAlertActionConfig(channelsConnector));
                actions.Add(AllocateRollbackMailAlertActionConfig());
                ruleObjectType = "cyverex.graph.changeAlertRule";

                // An existing AlertType category is kept as it is; the ChangeHistory value is
                // added only when none is present.
                if (!categories.Any(a => a.name == "AlertType"))
                    categories.Add(new objectCategory { name = "AlertType", value = "ChangeHistory" });
            }

            // The saved query's name is made unique among the rules under the alert rules path
            // before it is used as the rule name.
            var name = await this.requestService.GenerateUniqueNameAsync(GraphPath.AlertRules, query?.GetName());

            var rule = new alertRule
            {
                name = name,
                path = path.ToString(true),
                categories = categories.Any() ? categories.ToArray() : null,
                concurrentRunsAllowed = true,
                actions = actions.ToArray(),
                ruleType = alertRuleType.actionRule,
                runtimeFiltering = alertRuleRuntimeFiltering.query,
                objectType = ruleObjectType,
                savedQuery = new savedQuery { id = query.id }
            };

            this.logger.Info($"Creating an alerting rule: {rule.name}");

            // Save the new rule
            rule = await this.requestService.CreateAsync<alertRule>(GraphPath.AlertRules, rule);

            return rule;
        }

        /// <summary>
        /// Deletes the specified rule along with the generated alerts (optionally) and the saved query (optionally).
        /// </summary>
        /// <param name="path">Rule path.</param>
        /// <param name="deleteAlerts">Set to true to delete alerts.</param>
        /// <param name="deleteQuery">Set to true to delete the saved query.</param>
        public async Task DeleteRuleAsync(IRequestPath path, bool deleteAlerts, bool deleteQuery)
        {
            IEnumerable<string> alertIds = null;

            // Alert ids are read through the rule's generatedAlerts path before the rule is
            // deleted, while that path can still be resolved.
            if (deleteAlerts)
            {
                var alerts = await this.requestService.SearchAllAsync(
                    GraphPath.Build(path.ToString(true), "generatedAlerts"),
                    new[] { "id" },
                    null,
                    ExecutionFlow.Elevated
                );

                alertIds = alerts.Select(a => a.GetId()).ToArray();
            }

            string queryPath = null;

            // The saved query is checked before anything is deleted, so a NotAllowedException
            // leaves the rule, its alerts and the query untouched.
            if (deleteQuery)
            {
                var query = await this.requestService.TryGetAsync(
                    GraphPath.Build(path.ToString(true), "savedQuery"),
                    new[] { "objectPath", "objectName" }
                );

                if (query != null)
                {
                    var jobs = await this.requestService.SearchAllAsync(
                        GraphPath.Build(query.GetObjectPath(), "reportingJobs"),
                        new[] { "objectPath", "objectName", "displayType" }
                    );

                    // A query still used by reporting jobs blocks deletion; each job shows up in
                    // the message as its display type followed by its quoted name, joined by
                    // commas.
                    if (jobs != null && jobs.Any())
                    {
                        var items = jobs.Select(job => $"{job.GetDisplayType()} '{job.GetObjectName()}'");

                        throw new NotAllowedException(Errors.Queries_CannotBeDeleted,
                            query.GetObjectName(), string.Join(", ", items)
                        );
                    }

                    queryPath = query.GetObjectPath();
                }
            }

            this.logger.Info($"Deleting alerting rule '{path.LastKey}'");
            // From here on the rule is gone; later steps cannot roll it back.
            await this.requestService.DeleteAsync(path.ToString(true));

            // Alert deletion failures are only logged, because the rule is already deleted and a
            // thrown error would also skip deleting the saved query.
            try
            {
                if (alertIds?.Any() == true)
                {
                    this.logger.Info($"Deleting {alertIds.Count()} alerts. Rule '{path.LastKey}'");
                    await this.requestService.BatchDeleteAsync(GraphPath.Alerts, alertIds, ExecutionFlow.Elevated);
                }
            }
            catch (Exception exc)
            {
                this.logger.Warn($"Failed to delete alerts of rule '{path.LastKey}': {exc.Message}");
            }

            // Deleted last and outside the try block, so a failure here surfaces to the caller
            // after the rule and alerts are already removed.
            if (!string.IsNullOrEmpty(queryPath))
            {
                this.logger.Info($"Deleting saved query {queryPath}. Rule '{path.LastKey}'");
                await this.requestService.DeleteAsync(queryPath);
            }
        }

        private async Task<IEnumerable<EffectiveAlertRule>> LoadRulesAsync()
        {
            // Keeps rules that are not disabled and selects by ruleType against the actionRule
            // value; expanding savedQuery lets GetRuleFilterAsync and the path fallback read it
            // without further requests.
            QueryOption[] options =
            {
                new FilterOption($"{nameof(alertRule.disabled)} eq false and band({nameof(alertRule.ruleType)}, {(int)alertRuleType.actionRule})"),
                new ExpandOption(nameof(savedQuery))
            };

            var result = new List<EffectiveAlertRule>();

            var rules = await this.requestService.SearchAllAsync<alertRule>(GraphPath.AlertRules, options: options);

            foreach (var rule in rules)
            {
                // Skipped or failing rules come back as null and are left out, so the result can
                // be empty; an empty list is still cached until expiry or reset.
                var effectiveRule = await AllocateEffectiveRuleAsync(rule, checkLicense: true);

                if (effectiveRule != null)
                    result.Add(effectiveRule);
            }

            this.logger.Info($"Loaded {result.Count} rules");

            return result;
        }

        /// <summary>
        /// Returns null instead of throwing in every skip case and on any exception, so one bad
        /// rule never stops the rest from loading.
        /// </summary>
        private async Task<EffectiveAlertRule> AllocateEffectiveRuleAsync(alertRule rule, bool checkLicense)
        {
            try
            {
                if (checkLicense)
                {
                    var info = await this.licenseCheck.CheckTypeAsync(rule.GetObjectType());

                    // A rule is skipped when its object type has no license info, the license is
                    // invalid, or the license disables the realtime element, compared
                    // case-insensitively.
                    if (info == null || !info.Valid || info.DisabledElements?.Contains("realtime",
                        StringComparer.OrdinalIgnoreCase) == true)
                    {
                        this.logger.Warn($"Skipping rule {rule.name} due to licensing.");
                        return null;
                    }
                }

                // The rule's own path wins; the saved query's default target is used only when the
                // rule has none.
                string path = rule.path ?? rule.savedQuery?.defaultTarget?.objectPath;

                if (string.IsNullOrEmpty(path))
                {
                    this.logger.Warn($"Skipping rule {rule.name}: missing path");
                    return null;
                }

                // The filter combines the saved query filter with enabled actions' effectiveFilter
                // values; see GetRuleFilterAsync.
                var ruleFilter = await GetRuleFilterAsync(rule);

                // A rule whose filtering includes the query flag cannot run without a filter, so
                // it is skipped instead of matching every object.
                if (string.IsNullOrEmpty(ruleFilter) && rule.runtimeFiltering.HasFlag(alertRuleRuntimeFiltering.query))
                {
                    this.logger.Warn($"Skipping rule {rule.name}: missing saved query");
                    return null;
                }

                Schema.Contracts.Models.Scripting.script script = null;

                // The script is loaded only when the rule references one; it may still come back
                // null.
                if (!string.IsNullOrEmpty(rule.dataSourceScript?.objectPath))
                {
                    script = await this.scriptingService.LoadScriptWithDependenciesAsync(rule.dataSourceScript?.objectPath);
                }

                // A rule with the script filtering flag needs a loaded script; without the flag a
                // missing script is allowed.
                if (script == null && rule.runtimeFiltering.HasFlag(alertRuleRuntimeFiltering.script))
                {
                    this.logger.Warn($"Skipping rule {rule.name}: missing data source script");
                    return null;
                }

                // No filter means no filter options, so the factory builds options for the path
                // alone.
                FilterOption[] values = string.IsNullOrEmpty(ruleFilter) ? null : new[] {
                    new FilterOption(ruleFilter)
                };

                // The factory parses the path; its entity type becomes TargetType and its filter
                // supplies FilterProps.
                var queryOptions = this.queryFactory.CreateOptions(path, values);

                var effectiveRule = new EffectiveAlertRule
                {
                    Id = rule.id,
                    Name = rule.name,
                    Filter = ruleFilter,
                    Path = path,
                    ObjectType = rule.objectType,
                    TargetType = queryOptions.Path.EntityType,
                    FilterProps = queryOptions?.Filter?.AffectedProps?.ToArray(),
                    QueryOptions = queryOptions,
                    Synchronous = rule.synchronousProcessing,
                    FilterKind = rule.runtimeFiltering,
                    Categories = rule.categories,
                    Rule = rule,
                    Script = script,
                    IsRisk = this.schema.GetEntityType(rule.objectType)?.IsOrInheritsFrom(this.riskRuleType) == true
                };

                // Must run after the rule is built, because it reads QueryOptions and TargetType
                // and fills in RuntimeFilterSupported and NestedTypes.
                IndexFilterProps(effectiveRule);

                if (logger.IsInfoEnabled)
                {
                    string nestedTypes = null;

                    if (effectiveRule.NestedTypes != null)
                    {
                        nestedTypes = string.Join(", ", effectiveRule.NestedTypes.Select(a => a.ToString()));
                    }

                    logger.Info($"Rule {rule.name} loaded. Filter: {ruleFilter} Runtime: {effectiveRule.RuntimeFilterSupported} Nested types: {nestedTypes}");
                }
                return effectiveRule;
            }
            catch (Exception exc)
            {
                // Any failure while building one rule, including from licensing, filter or script
                // loading, is logged and that rule is left out.
                this.logger.Warn($"Rule {rule} is ignored. Reason: {exc.Message}");
                return null;
            }
        }

        private async Task<T> GetConnectorAsync<T>(string type) where T : GraphObject, new()
        {
            // The type name is placed between single quotes in the filter text, so it must not
            // itself contain a quote.
            var connectorFilter = $"objectType eq '{type}'";

            var connector = (await this.requestService.SearchAllAsync<T>(
                    GraphPath.AlertConnectors,
                    new[] { "*" },
                    new FilterOption[] { new(connectorFilter) }
                    )
                )?.OrderBy(a => a.IsDisabled());

            // Sorting by IsDisabled puts false before true, so an enabled connector is preferred;
            // returns null when there is no connector of this type.
            return connector?.FirstOrDefault();
        }

        private actionConfig AllocateMailAlertActionConfig(GraphObject connector = null)
        {
            // The action starts disabled unless a connector is given, is enabled, and has
            // configured set to true, which defaults to false when missing.
            return new sendMailAlertActionConfig
            {
                name = Messages.Alerting_SendMailAlertActionName,
                dataProducer = false,
                dataReceiver = false,
                disabled = connector == null || connector.IsDisabled() || !connector.Get("configured", false),
                subject = Messages.Alerting_DefaultSubject,
                body = Messages.Alerting_DefaultBody,
                version = 0
            };
        }

        private actionConfig AllocateTeamsAlertActionConfig(teamsConnector connector)
        {
            // Uses the same enablement rule as the mail action and also stores a soft link to the
            // connector, or null when there is none.
            return new sendTeamsAlertActionConfig
            {
                name = Messages.Alerting_SendTeamsAlertActionName,
                dataProducer = false,
                dataReceiver = false,
                disabled = connector == null || connector.IsDisabled() || !connector.Get("configured", false),
                subject = Messages.Alerting_DefaultSubject,
                body = Messages.Alerting_DefaultBody,
                connector = connector?.ToSoftLink(),
                version = 0
            };
        }

        private actionConfig AllocateRaiseAlertConfig()
        {
            // The raise-alert action is always enabled, mandatory and critical, with high severity
            // propagated to the alert.
            return new raiseAlertActionConfig
            {
                name = Messages.Alerting_RaiseAlertActionName,
                subject = Messages.Alerting_DefaultTitle,
                severity = Schema.Contracts.severity.high,
                action = Messages.Alerting_DefaultAction,
                mandatory = true,
                critical = true,
                disabled = false,
                dataProducer = false,
                dataReceiver = false,
                dismissRelatedAlerts = false,
                propagateSeverity = true,
                linkAlert = true,
                version = 0
            };
        }

        private actionConfig AllocateRollbackAlertConfig()
        {
            // Rollback starts disabled and ignores service accounts once a user enables it.
            return new rollbackActionConfig()
            {
                name = Messages.Alerting_RollbackActionName,
                critical = false,
                disabled = true,
                dataProducer = false,
                dataReceiver = false,
                ignoreServiceAccounts = true
            };
        }

        private actionConfig AllocateRollbackMailAlertActionConfig()
        {
            // The rollback notifications start disabled whatever the connector state, unlike the
            // standard mail and Teams actions.
            return new sendMailAlertActionConfig()
            {
                name = Messages.Alerting_SendRollbackMailAlertActionName,
                dataProducer = false,
                dataReceiver = false,
                disabled = true,
                subject = Messages.Alerting_RollbackSubject,
                body = Messages.Alerting_RollbackBody,
                version = 0
            };
        }

        private actionConfig AllocateRollbackTeamsAlertActionConfig(teamsConnector connector)
        {
            return new sendTeamsAlertActionConfig()
            {
                name = Messages.Alerting_SendRollbackTeamsAlertActionName,
                dataProducer = false,
                dataReceiver = false,
                disabled = true,
                subject = Messages.Alerting_RollbackSubject,
                body = Messages.Alerting_RollbackBody,
                connector = connector?.ToSoftLink(),
                version = 0
            };
        }

        /// <summary>
        /// Returns the saved query filter, AND-combined with enabled actions' effectiveFilter
        /// values; for example, query filter A with actions B and C gives And of [B, C, A], a lone
        /// action filter B gives B, and no action filters leaves the query filter, possibly null.
        /// </summary>
        private async Task<string> GetRuleFilterAsync(alertRule rule)
        {
            string filter = rule.savedQuery != null ?
                await this.queriesService.BuildFilterAsync(rule.savedQuery) : null;

            if (string.IsNullOrEmpty(filter))
            {
                this.logger.Info($"Empty alerting query filter. Rule: {rule.name}");
            }

            if (rule.actions?.Any() == true)
            {
                var conditionals = rule.actions
                    .Where(a => !a.IsDisabled())
                    .Select(a => a.Get<string>("effectiveFilter"))
                    .Where(a => !string.IsNullOrEmpty(a)).ToList();

                if (conditionals.Any())
                {
                    // The saved query filter goes last, after the action filters.
                    if (!string.IsNullOrEmpty(filter)) // Combine with saved query filter
                        conditionals.Add(filter);

                    // A single condition is used as is; Filter.And is applied only to two or more.
                    filter = conditionals.Count > 1 ?
                        Filter.And(conditionals) : conditionals.FirstOrDefault();
                }
            }

            return filter;
        }

        private void IndexFilterProps(EffectiveAlertRule effectiveRule)
        {
            // Without a parsed filter expression the method returns early, and
            // RuntimeFilterSupported and NestedTypes keep their defaults.
            if (effectiveRule.QueryOptions?.Filter?.Expression == null)
                return;

            var analysis = this.runtimeQuery.AnalyzeFilter(effectiveRule.QueryOptions.Filter);

            effectiveRule.RuntimeFilterSupported = analysis.RuntimeQuerySupported;

            if (logger.IsDebugEnabled)
            {
                if (effectiveRule.RuntimeFilterSupported)
                    logger.Debug($"Runtime rule filtering is supported for rule: {effectiveRule.Name} Filter: {analysis.FilterText}");
                else
                    logger.Debug($"Runtime rule filtering is NOT supported for rule: {effectiveRule.Name} Filter: {analysis.FilterText}");
            }

            // Nested-type pre-filtering only applies to rules that target history records.
            if (effectiveRule.TargetType == this.recordType)
            {
                var nestedTypeValues = analysis.Values.Where(a => a.DeclaringType == this.recordType &&
                    a.PropertyName.Equals("nestedType", StringComparison.OrdinalIgnoreCase)).ToArray();

                if (nestedTypeValues.Any())
                {
                    // Every nestedType comparison must have a known operator, a non-null value and
                    // no unary operator; if any one fails, NestedTypes stays null and
                    // pre-filtering is not used.
                    if (nestedTypeValues.All(a => a.Operator is not (FilterOperator.Undefined or FilterOperator.Unsupported) &&
                        a.Value != null && !a.UnaryOperatorApplied))
                    {
                        effectiveRule.NestedTypes = nestedTypeValues.ToList();
                        // Returning here skips the not-supported debug message below.
                        return; // Success
                    }
                }

                logger.Debug($"Nested type pre-filtering is not supported for rule: {effectiveRule.Name} Filter: {analysis.FilterText}");
            }
        }
    }
}
