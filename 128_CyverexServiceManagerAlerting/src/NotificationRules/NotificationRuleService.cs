/*
 * Decides, on each entity create or update, which notification rules match and sends their
 * notifications through the channel service. Enabled rules are loaded with their channels through
 * the request service and compiled into runtime rules with parsed filter options. The compiled set
 * is cached under one key for an hour, and ResetCache or the schema cache reset drops it so the
 * next lookup reloads it. For each event, the rules that apply to the entity's type and changed
 * properties are processed concurrently: an in-memory filter is tried first, and if it cannot run,
 * the condition is checked by querying the entity path. CreateRuleAsync creates a rule, its
 * channels and an optional link, and deletes the rule if a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Queries;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Alerting.NotificationRules
{
    public class NotificationRuleService : INotificationRuleService, ISchemaCache
    {
        /// <summary>
        /// Serves both as the cache key and as the lock object; a string literal is interned, so
        /// every instance of this service locks on the same object.
        /// </summary>
        private const string RulesCacheKey = "notifrules";

        /// <summary>
        /// Absolute expiry passed to GetOrAddAbsoluteAsync, so the compiled rules are rebuilt at
        /// most an hour after loading even without a reset.
        /// </summary>
        private static TimeSpan cacheTimeout = TimeSpan.FromMinutes(60);

        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly ICacheService cacheService;
        private readonly IQueryFactory queryFactory;
        private readonly IRequestService requestService;
        private readonly IRuntimeQuery runtimeQuery;
        private readonly INotificationChannelService notificationChannelService;
        private readonly IQueriesService queriesService;

        /// <summary>
        /// Built once in the constructor and reused by every LoadRulesAsync call: it excludes
        /// disabled rules and expands channels.
        /// </summary>
        private readonly QueryOption[] ruleQueryOpts;

        public NotificationRuleService(
            ILog logger,
            ISchema schema,
            IRuntimeQuery runtimeQuery,
            IRequestService requestService,
            IQueryFactory queryFactory,
            IQueriesService queriesService,
            INotificationChannelService notificationChannelService,
            ICacheService cacheService)
        {
            this.logger = logger;
            this.schema = schema;
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.cacheService = cacheService;
            this.runtimeQuery = runtimeQuery;
            this.queriesService = queriesService;
            this.notificationChannelService = notificationChannelService;

            var filter = "disabled eq false";
            this.ruleQueryOpts = new QueryOption[]
            {
                new FilterOption(filter),
                new ExpandOption(new[] { "channels" })
            };
        }

        /// <summary>
        /// Removes the cached rules while holding the same lock that GetRules holds while
        /// reloading, so a removal cannot run in the middle of that reload section.
        /// </summary>
        public void ResetCache()
        {
            lock (RulesCacheKey)
            {
                this.cacheService.Remove(RulesCacheKey);
            }
        }

        /// <summary>
        /// Lets a schema-cache reset clear the rules synchronously, since compiled rules depend on
        /// schema types and entity sets.
        /// </summary>
        Task ISchemaCache.ResetAsync()
        {
            this.ResetCache();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Entity may be null here. The id then comes only from the path's last key of the entity
        /// type, and the path comes from the request path. A null entity also makes RuntimeFilter
        /// skip, so every rule falls back to a query.
        /// </summary>
        public async Task OnUpdateAsync(IRequestPath path, IEnumerable<string> affectedProps, GraphObject entity)
        {
            var rules = this.GetEffectiveRules(path, entity, affectedProps);

            if (rules.Any())
            {
                var id = path.LastKeyByType(path.EntityType) ?? entity?.GetId();
                var entityPath = entity?.GetObjectPath() ?? path.ToString(true);

                // Rules run concurrently; ProcessRuleAsync catches its own exceptions, so one
                // failing rule does not fault the others or this call.
                await Task.WhenAll(rules.Select(rule => this.ProcessRuleAsync(rule, entity, entityPath, id, false)));
            }
        }

        public async Task OnCreateAsync(IRequestPath path, IEnumerable<string> affectedProps, GraphObject entity)
        {
            var rules = this.GetEffectiveRules(path, entity, affectedProps);

            if (rules.Any())
            {
                var id = entity.GetId();
                // When the entity has no object path, one is built from the request path and the
                // new id.
                var entityPath = entity?.GetObjectPath() ?? GraphPath.Build(path.ToString(true), id);

                await Task.WhenAll(rules.Select(rule => this.ProcessRuleAsync(rule, entity, entityPath, id, true)));
            }
        }

        /// <summary>
        /// Returns the created rule as stored by the request service, not the instance passed in.
        /// </summary>
        public async Task<T> CreateRuleAsync<T>(T rule, IEnumerable<softLink> connectors, string ruleLinkPath = null) where T : notificationRule, new()
        {
            try
            {
                // Reassigning rule gives it the stored objectPath, which the channel creation, the
                // link and the cleanup in the catch all rely on.
                rule = await this.requestService.CreateAsync<T>(GraphPath.NotificationRules, rule, flow: ExecutionFlow.Administration);
                this.logger.Info($"Created notification rule {rule}");

                if (connectors?.Any() == true)
                {
                    var channelsPath = GraphPath.Build(rule.objectPath, "channels");
                    await this.notificationChannelService.CreateChannelsAsync(channelsPath, connectors);
                }

                if (!string.IsNullOrEmpty(ruleLinkPath))
                {
                    await this.requestService.LinkAsync(ruleLinkPath, rule.objectPath, flow: ExecutionFlow.Administration);
                }

                return rule;
            }
            catch (Exception ex)
            {
                this.logger.Info($"Failed to created notification rule {rule}", ex);
                // If the create call itself threw, rule is still the input and usually has no
                // objectPath, so nothing is deleted. If channels or linking failed, the created
                // rule is removed before the exception is rethrown.
                if (rule?.objectPath != null)
                {
                    await this.requestService.TryDeleteAsync(rule?.objectPath);
                }
                throw;
            }
        }

        #region Resolve rules

        /// <summary>
        /// The target type is the schema type of the entity's object type, falling back to the
        /// path's entity type. Without either, no rule applies.
        /// </summary>
        private IEnumerable<RuntimeNotificationRule> GetEffectiveRules(
            IRequestPath path,
            GraphObject entity,
            IEnumerable<string> affectedProps)
        {
            var targetType = this.schema.GetEntityType(entity?.GetObjectType()) ?? path.EntityType;
            if (targetType == null)
            {
                return Enumerable.Empty<RuntimeNotificationRule>();
            }

            // Materialized so that the callers' Any and Select do not run IsApplied twice per
            // rule.
            return this.GetRules()
                .Where(r => r.IsApplied(path, targetType, entity, affectedProps))
                .ToArray();
        }

        /// <summary>
        /// Double-checked lookup: a lock-free read first, then a re-read under the lock so
        /// concurrent callers do not all load. AsyncHelper.Run blocks the calling thread on the
        /// async load.
        /// </summary>
        private IEnumerable<RuntimeNotificationRule> GetRules()
        {
            var rules = this.cacheService.Get<IEnumerable<RuntimeNotificationRule>>(RulesCacheKey);
            if (rules == null)
            {
                lock (RulesCacheKey)
                {
                    rules = this.cacheService.Get<IEnumerable<RuntimeNotificationRule>>(RulesCacheKey);
                    if (rules == null)
                    {
                        rules = AsyncHelper.Run(() => this.cacheService.GetOrAddAbsoluteAsync(
                            RulesCacheKey,
                            () => this.LoadRulesAsync(),
                            cacheTimeout));
                    }
                }
            }

            return rules;
        }

        /// <summary>
        /// Each rule that fails a check is logged and skipped: unknown target type, no runtime rule
        /// or target types, empty condition, or no entity set. The same applies to any exception
        /// while compiling one rule, so a single bad rule never stops the others from loading.
        /// </summary>
        private async Task<IEnumerable<RuntimeNotificationRule>> LoadRulesAsync()
        {
            List<RuntimeNotificationRule> runtimeRules = null;

            var rules = await this.requestService.SearchAllAsync<notificationRule>(
                GraphPath.NotificationRules,
                options: this.ruleQueryOpts,
                flow: ExecutionFlow.Administration);

            foreach (var rule in rules)
            {
                try
                {
                    var targetType = this.schema.GetEntityType(rule.targetType);
                    if (targetType == null)
                    {
                        this.logger.Warn($"Skipping notification rule {rule.name}: missing type");
                        continue;
                    }

                    var commonConds = rule.Get<GraphObject>(nameof(rule.commonConditions));

                    var runtimeRule = await this.AllocateRuntimeRuleAsync(rule);
                    if (runtimeRule == null || runtimeRule.TargetTypes?.Any() != true)
                    {
                        this.logger.Warn($"Skipping notification rule {rule.name}: cannot determine target types");
                        continue;
                    }

                    if (string.IsNullOrEmpty(runtimeRule.ConditionFilter))
                    {
                        this.logger.Warn($"Skipping notification rule {rule.name}: missing condition");
                        continue;
                    }

                    // The first entity-set path for the target type gives the query factory a
                    // context in which to parse the condition filter.
                    var targetSet = this.schema.GetEntityPaths(targetType)?.FirstPath;
                    if (string.IsNullOrEmpty(targetSet))
                    {
                        this.logger.Warn($"Skipping notification rule {rule.name}: cannot determine target entity set");
                        continue;
                    }

                    var qo = new[] { new FilterOption(runtimeRule.ConditionFilter) };
                    var queryOptions = this.queryFactory.CreateOptions(targetSet, qo);

                    // Decides whether the parsed filter can be evaluated in memory against an
                    // entity; RuntimeFilter only tries when this is true.
                    var filterCheck = this.runtimeQuery.AnalyzeFilter(queryOptions.Filter);
                    runtimeRule.RuntimeQuerySupported = filterCheck.RuntimeQuerySupported;
                    // Properties referenced by the filter, which RuntimeFilter requires to be set
                    // on an updated entity before trusting an in-memory result.
                    runtimeRule.ConditionProps = queryOptions?.Filter.AffectedProps?.ToHashSet();

                    runtimeRule.QueryOptions = queryOptions;

                    runtimeRules ??= new List<RuntimeNotificationRule>();
                    runtimeRules.Add(runtimeRule);
                }
                catch (Exception ex)
                {
                    this.logger.Warn($"Notification rule {rule} is ignored. Reason: {ex.Message}");
                }
            }

            // When no rule loaded, the list is still null, so the count prints empty rather than
            // zero.
            this.logger.Info($"Loaded {runtimeRules?.Count} notification rules");

            // Returns an empty sequence instead of null, so the result is cached and GetRules does
            // not reload on every call.
            return runtimeRules ?? Enumerable.Empty<RuntimeNotificationRule>();
        }

        /// <summary>
        /// The condition filter comes from the queries service. Job rules are converted to their
        /// derived type and wrapped in the job-specific runtime class.
        /// </summary>
        private async Task<RuntimeNotificationRule> AllocateRuntimeRuleAsync(notificationRule rule)
        {
            var queryObject = await this.queriesService.BuildFilterAsync(rule);

            return rule.IsObjectType("cyverex.graph.jobNotificationRule")
                ? new RuntimeJobNotificationRule(this.schema, rule.ToDerivedType<jobNotificationRule>(this.schema), queryObject)
                : new RuntimeNotificationRule(this.schema, rule, queryObject);
        }

        /// <summary>
        /// Matched carries meaning only when Checked is true. Checked false tells the caller that
        /// no in-memory verdict exists.
        /// </summary>
        internal class RuleCheckResult
        {
            internal bool Checked { get; set; }
            internal bool Matched { get; set; }
        }

        /// <summary>
        /// On creation the in-memory filter always runs. On update it runs only if the entity has
        /// every condition property set, since an update entity may carry only changed values. For
        /// example, with condition props {a, b} and an entity where only a is set, Checked stays
        /// false and the caller queries instead.
        /// </summary>
        private RuleCheckResult RuntimeFilter(RuntimeNotificationRule rule, GraphObject entity, bool creation)
        {
            var res = new RuleCheckResult();

            // !!! Do not apply runtime query if the entity does not have all defined condition props set.
            if (rule.QueryOptions != null
                && entity != null
                && rule.RuntimeQuerySupported
                && (creation || rule.ConditionProps.All(cp => entity.IsValueSet(cp))))
            {
                try
                {
                    // The filter is applied to a one-element array; any surviving element means
                    // the entity matches.
                    res.Matched = rule.QueryOptions.ApplyToGraph(new[] { entity })?.Any() == true ? true : false;

                    if (this.logger.IsDebugEnabled)
                    {
                        this.logger.Debug($"Runtime filter match result: {res.Matched} Rule: {rule.Name} Entity: {entity}");
                    }
                    else if (res.Matched)
                    {
                        this.logger.Info($"Runtime filter matched. Rule: {rule.Name} Entity: {entity}");
                    }
                    res.Checked = true;
                    return res;
                }
                catch (Exception ex)
                {
                    this.logger.Warn($"Runtime filter matching failed. Rule: {rule.Name} Filter: {rule?.ConditionFilter} Entity: {entity}", ex);
                }
            }

            return res;
        }

        private async Task ProcessRuleAsync(
            RuntimeNotificationRule rule,
            GraphObject entity,
            string entityPath,
            string entityId,
            bool creation)
        {
            try
            {
                GraphObject matchedEntity = null;

                var runtimeRes = this.RuntimeFilter(rule, entity, creation);
                // A checked non-match ends here without any query or notification.
                if (runtimeRes.Checked)
                {
                    if (runtimeRes.Matched == true)
                    {
                        // After an in-memory match, the entity is re-read from its path, so the
                        // notification gets the stored object rather than the event payload.
                        matchedEntity = await this.requestService.GetAsync(entityPath);
                    }
                }
                else
                {
                    matchedEntity = await this.MatchItemAsync(entityPath, rule);
                }

                if (matchedEntity != null)
                {
                    await this.ExecuteRuleAsync(rule, matchedEntity);
                }
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to process notification rule {rule.Name}", ex);
            }
        }

        #endregion

        /// <summary>
        /// Sends the underlying stored rule, not the runtime wrapper, together with the matched
        /// entity.
        /// </summary>
        private Task ExecuteRuleAsync(RuntimeNotificationRule rule, GraphObject entity)
        {
            return this.notificationChannelService.SendNotificationAsync(rule.Rule, entity);
        }

        /// <summary>
        /// Searches the entity's own path with the rule's condition, so a result means that entity
        /// satisfies it. It returns null both for no match and after a logged failure, and either
        /// way no notification is sent.
        /// </summary>
        private async Task<GraphObject> MatchItemAsync(string entityPath, RuntimeNotificationRule rule)
        {
            try
            {
                var filter = new FilterOption(rule.ConditionFilter);
                return await this.requestService.SearchFirstAsync(entityPath, options: new[] { filter });
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to process rule {rule.Name}. Entity: {entityPath} Error: {ex.Message}.");
            }

            return null;
        }
    }
}
