/*
 * Evaluates alert rules against graph entities when they are created or updated, starts the
 * matching rules as jobs, and creates, links, correlates and dismisses alerts. Create and update
 * events pick rules by target type and affected properties and wrap them in RuleExecutionParams.
 * Synchronous rules are then processed inline in bounded parallel batches, and the rest go to an
 * IAlertingQueue whose consumer, started by StartAsync, calls ProcessRuleAsync. ProcessRuleAsync
 * finds the matched entities through the rule's query filter and optional script, and RunRuleAsync
 * starts the rule's job, using the cache to skip a trigger already run for the same rule. The
 * public alert methods check suppression, store risk or change alerts and post-process new ones,
 * sharing per-type schema caches.
 */
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.Hosting;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using System.Text;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Alerting
{
    /// <summary>
    /// Checks for conditions that cause alerts to be raised and takes the appropriate action.
    /// </summary>
    public class AlertingService : IAlertingService, IHostedService
    {
        /// <summary>
        /// Prefix of the cache key that records when a trigger last started a rule; the key is
        /// prefix + trigger id + rule id, so trigger "42" and rule "r1" give "alert_42r1".
        /// </summary>
        private const string AlertCacheKey = "alert_";
        /// <summary>
        /// Upper bound on concurrent RunRuleAsync calls for the matched items of one rule in
        /// ProcessRuleAsync.
        /// </summary>
        private const int MaxParallelRunCount = 5;
        /// <summary>
        /// Queue size handed to IAlertingQueue when the consumer is started.
        /// </summary>
        private const int MaxQueueSize = 10;
        /// <summary>
        /// Parallelism used both for synchronous rule batches and for the queue consumer.
        /// </summary>
        private const int MaxParallelProcessingCount = 10;

        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IJobManager jobManager;
        private readonly IAlertBuilder alertBuilder;
        private readonly IAlertRulesService rulesService;
        private readonly ICacheService cacheService;
        private readonly IRequestService requestService;
        private readonly IAlertingQueue queue;
        private readonly IScriptingService scriptingService;
        private readonly IJobServices jobServices;
        private readonly IAlertEventLog _alertEventLog;
        private readonly IEventLogService _eventLogService;
        private readonly IJsonSerializer _jsonSerializer;

        /// <summary>
        /// Per-object-type caches of schema checks: enum severity property, "alerts" collection
        /// navigation and string correlationId. Entries are never removed, so a type's answer is
        /// fixed for the life of the service once computed.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> severityTypes;
        private readonly ConcurrentDictionary<string, bool> alertLinkTypes;
        private readonly ConcurrentDictionary<string, bool> correlationTypes;

        /// <summary>
        /// Timeout passed to the queue together with its size and parallelism.
        /// </summary>
        private readonly TimeSpan MaxQueueTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// How long a trigger/rule pair stays in the cache and blocks further non-test runs of that
        /// pair.
        /// </summary>
        private readonly TimeSpan AlertCacheTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Properties expanded on matched items before a rule script runs, so the script sees the
        /// last state.
        /// </summary>
        private readonly string[] matchExpandProps = new[] { "lastState" };

        public AlertingService(ILog logger,
            ISchema schema,
            IAlertBuilder alertBuilder,
            IRequestService requestService,
            IAlertRulesService rulesService,
            IJobManagerFactory jobManagerFactory,
            ICacheService cacheService,
            IAlertingQueue queue,
            IScriptingService scriptingService,
            IJobServices jobServices,
            IAlertEventLog alertEventLog,
            IEventLogService eventLogService,
            IJsonSerializer jsonSerializer)
        {
            this.logger = logger;
            this.schema = schema;
            this.alertBuilder = alertBuilder;
            this.requestService = requestService;
            this.rulesService = rulesService;
            this.cacheService = cacheService;
            this.queue = queue;
            this.scriptingService = scriptingService;
            this.jobServices = jobServices;
            // Jobs are looked up by rule id in RunRuleAsync, so this manager is bound to the alert
            // rule object type.
            jobManager = jobManagerFactory.Get("cyverex.graph.alertRule");
            _alertEventLog = alertEventLog;
            _eventLogService = eventLogService;
            _jsonSerializer = jsonSerializer;

            // Case-insensitive keys, so type names differing only in case share one cache entry.
            severityTypes = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            correlationTypes = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            alertLinkTypes = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles entity updates.
        /// </summary>
        /// <param name="path">Path to an object</param>
        /// <param name="affectedProps">Affected property names or null of all entity properties</param>
        /// <param name="entity">The updated entity</param>
        public async Task OnUpdateAsync(IRequestPath path, IEnumerable<string> affectedProps, GraphObject entity)
        {
            // A null affectedProps makes every rule for the type apply, because IsApplied returns
            // true for null.
            var effectiveRules = await GetEffectiveRulesAsync(path.EntityType, affectedProps);

            if (effectiveRules.Any())
            {
                // The id comes from the request path key for the entity type, falling back to the
                // entity; if both are null the target is skipped later, since MatchedItemsAsync
                // only queries targets with an id.
                var id = path.LastKeyByType(path.EntityType) 
                    ?? entity?.GetId();

                var paramsCollection = effectiveRules
                    .Select(a => new RuleExecutionParams
                    {
                        Rule = a,
                        Targets = new RuleTargetItem[]
                        {
                            new RuleTargetItem
                            {
                                // Updates are not pre-filtered in memory; FilterFullyMatched false
                                // makes MatchedItemsAsync re-query the entity with the rule's
                                // filter.
                                Id = id,
                                FilterFullyMatched = false
                            }
                        }
                    });

                await ProcessEntityRulesAsync(paramsCollection);
            }
        }

        /// <summary>
        /// Handles entity creation.
        /// </summary>
        /// <param name="entity">The new entity</param>
        /// <param name="entityType">The entity type</param>
        public Task OnCreateAsync(GraphObject entity, IEdmEntityType? entityType)
        {
            // A null rule id means normal, non-test processing over every effective rule.
            return ProcessEntityAsync(entity, entityType, null);
        }

        #region Risk Alert

        /// <summary>
        /// Builds a risk alert, copies rule, suppression and target details onto it, stores it and
        /// returns the builder result with its Alert replaced by the stored object.
        /// </summary>
        public async Task<RiskAlertResult> CreateRiskAlertAsync(severity severity, string subject, string message, string? action,
            alertRule? rule,
            ISuppressionKeysContainer suppression,
            string correlationPattern,
            GraphObject targetObject,
            GraphObject triggerObject,
            IVariables variables,
            IEnumerable<evidenceDescriptor> evidence)
        {
            try
            {
                var result = await alertBuilder.BuildRiskAlertAsync(severity, subject, message, action, correlationPattern, variables, evidence);

                var alert = result.Alert;

                // A null rule leaves ruleId and categories as the builder set them.
                if (rule is not null)
                {
                    alert.ruleId = rule.id;
                    alert.categories = rule.categories;
                }

                SetSuppression(alert, suppression);

                if (targetObject != null)
                {
                    // Target details are only filled when a target is given; without one no
                    // history record is linked either.
                    alert.managedSystemId = targetObject.GetManagedSystemId();
                    alert.targetObject = targetObject.ToLiveSoftLink();

                    // A history record target supplies the locations from its own
                    // targetObjectLocations and is itself linked as the alert's history record.
                    if (targetObject.IsObjectType("cyverex.graph.historyRecord"))
                    {
                        alert.targetObjectLocations = targetObject.Get<IEnumerable<string>>(nameof(riskAlert.targetObjectLocations))?.ToArray();
                        alert.historyRecord = targetObject.ToSoftLink();
                    }
                    else
                    {
                        // Other targets use their objectLocations, falling back to the last state
                        // when the collection is missing or empty; only location names are kept.
                        var targetObjectLocations = targetObject.GetAsGraphCollection<objectLocation>("objectLocations");
                        if (targetObjectLocations is null || !targetObjectLocations.Any())
                        {
                            var lastState = targetObject.GetLastState();
                            targetObjectLocations = lastState?.GetAsGraphCollection<objectLocation>("objectLocations");
                        }

                        if (targetObjectLocations is not null && targetObjectLocations.Any())
                        {
                            alert.targetObjectLocations = targetObjectLocations
                                .Select(a => a.objectName)
                                .ToArray();
                        }
                    }

                    // When no history record is linked yet, a trigger that is a history record
                    // fills the link.
                    if (alert.historyRecord is null)
                    {
                        if (triggerObject?.IsObjectType("cyverex.graph.historyRecord") == true)
                        {
                            alert.historyRecord = triggerObject.ToSoftLink();
                        }
                    }
                }

                // Stored under the risk assessment alerts path; the returned alert is the created
                // one, not the built draft.
                result.Alert = await requestService.CreateAsync<riskAlert>(GraphPath.RiskAssessmentAlerts, alert);

                return result;
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so the caller still sees the failure.
                logger.Warn("Failed to create a risk alert:", ex);
                throw;
            }
        }

        #endregion

        #region Change Alert

        /// <summary>
        /// Same flow as the risk alert without any target handling; the alert is stored under
        /// GraphPath.Alerts and the created object is returned.
        /// </summary>
        public async Task<changeAlert> CreateChangeAlertAsync(
            severity severity,
            string subject,
            string message,
            string action,
            alertRule rule,
            ISuppressionKeysContainer suppression,
            string? correlationPattern,
            IVariables variables)
        {
            try
            {
                var alert = await alertBuilder.BuildAlertAsync<changeAlert>(severity, subject, message, action, correlationPattern, variables);

                if (rule is not null)
                {
                    alert.ruleId = rule.id;
                    alert.categories = rule.categories;
                }

                SetSuppression(alert, suppression);

                var result = await requestService.CreateAsync<changeAlert>(GraphPath.Alerts, alert);

                return result;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to create a change alert:", ex);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Copies only the two suppression keys; other alert fields stay untouched.
        /// </summary>
        private static void SetSuppression(ISuppressionKeysContainer target, ISuppressionKeysContainer source)
        {
            target.suppressionKey = source.suppressionKey;
            target.suppressionResolvedKey = source.suppressionResolvedKey;
        }

        private async Task ProcessEntityAsync(GraphObject entity, IEdmEntityType? entityType, string? ruleId)
        {
            // The schema type named by the entity wins over the passed type; with neither, nothing
            // is processed.
            var targetType = schema.GetEntityType(entity.GetObjectType()) ?? entityType;
            if (targetType is null) return;

            // For a new entity every property name counts as affected, so FilterProps rarely
            // exclude a rule here.
            var effectiveRules = await GetEffectiveRulesAsync(targetType, entity.GetPropertyNames());

            bool testMode = false;
            // A rule id switches to test mode and narrows processing to that single rule.
            if (!string.IsNullOrEmpty(ruleId))
            {
                effectiveRules = effectiveRules.Where(a => a.Id.IsIdEqual(ruleId));
                testMode = true;
            }

            if (!effectiveRules.Any())
            {
                return;
            }

            // PerformPreFiltering returns null for rules whose in-memory or nested-type checks
            // fail, and those are dropped.
            var paramsCollection = effectiveRules
                .Select(a => PerformPreFiltering(a, entity))
                .Where(a => a is not null)
                .ToArray();

            if (paramsCollection.Any())
            {
                // The test flag is set on each surviving item before processing, so RunRuleAsync
                // skips the cache check and flags the job's actions.
                MoreLinq.MoreEnumerable.ForEach(paramsCollection, a => a!.TestMode = testMode);
                await ProcessEntityRulesAsync(paramsCollection);
            }
        }



        /// <summary>
        /// Gets a list of effective rules
        /// </summary>
        /// <param name="targetType">The target type</param>
        /// <param name="affectedProps">Properties affected by the event</param>
        private async Task<IEnumerable<EffectiveAlertRule>> GetEffectiveRulesAsync(IEdmEntityType? targetType,
            IEnumerable<string>? affectedProps)
        {
            // No type means no rule can apply, so the rules service is not called.
            if (targetType is null)
            {
                return Enumerable.Empty<EffectiveAlertRule>();
            }

            // Rules are requested from the rules service on every call; a rule matches when the
            // target type equals or derives from its type and its FilterProps overlap the affected
            // properties.
            var rules = await rulesService.GetRulesAsync();

            return rules
                .Where(r => targetType.IsEqualOrDerivedFrom(r.TargetType) && IsApplied(r, affectedProps))
                .ToArray();
        }

        /// <summary>
        /// Starts the rule's job for one matched pair, unless the same trigger already started this
        /// rule within the cache timeout.
        /// </summary>
        private async Task RunRuleAsync(RuleExecutionParams ruleParams, MatchedEntity item)
        {
            var effectiveRule = ruleParams.Rule;

            // Without a trigger id there is no key, so the run is never skipped and nothing is
            // cached.
            var triggerKey = item.Trigger?.GetId() is null ? null : $"{AlertCacheKey}{item.Trigger?.GetId()}{effectiveRule.Id}";

            // Only non-test runs consult the cache; a stored timestamp means the pair ran recently
            // and is skipped with a warning.
            if (!ruleParams.TestMode && triggerKey is not null && cacheService.Get<DateTime?>(triggerKey) is DateTime dateTime)
            {
                logger.Warn($"Alerts: Entity {item.Trigger.GetObjectPath()} was already matched. " +
                    $"Rule: {effectiveRule.Name} Time: {dateTime}");
                return;
            }

            try
            {
                // The job receives the target and the trigger, the test flag on its raise-alert
                // action, and for risk rules a disabled threat-detection action.
                var ruleParameters = new ruleParameters();
                ruleParameters.Set("TargetItem", item.Target, false);
                ruleParameters.Set("TriggerItem", item.Trigger, false);

                ruleParameters.SetFullActionValue<raiseAlertActionConfig>(action => action.testMode, ruleParams.TestMode);

                if (effectiveRule.IsRisk)
                {
                    ruleParameters.SetFullActionValue<detectThreatsActionConfig>(action => action.disabled, true);
                }

                // A failed job start throws here, so the trigger is cached and logged as started
                // only after a successful start.
                await jobManager.ExecuteJobAsync(effectiveRule.Id!, new JobRunParams
                {
                    Args = ruleParameters
                });

                // Reached only after the job start returned, so the log line and the cache entry
                // mean a real start.
                logger.Info($"Alerts: rule {effectiveRule.Name} execution started. Id: {effectiveRule.Id} Entity: {item}");

                if (triggerKey is not null)
                {
                    // Written for test runs too, so a normal run of the same trigger and rule
                    // within 30 minutes is then skipped.
                    cacheService.SetAbsolute<DateTime?>(triggerKey, DateTime.UtcNow, AlertCacheTimeout);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so one failing item does not stop the other
                // items of the partition.
                logger.Error("Failed to run alerting rule: " + effectiveRule.Name, ex);
            }
        }

        /// <summary>
        /// Example: FilterProps {"Status"} against affected {"status","name"} intersect
        /// case-insensitively, so the rule applies; FilterProps {"Owner"} would not.
        /// </summary>
        private static bool IsApplied(EffectiveAlertRule rule, IEnumerable<string> affectedProps)
        {
            // Null affected properties or a rule without FilterProps means the rule applies to any
            // change.
            if (affectedProps is null || rule?.FilterProps is null)
            {
                return true;
            }

            return rule.FilterProps.Intersect(affectedProps, StringComparer.OrdinalIgnoreCase).Any();
        }

        /// <summary>
        /// Collects correlated items for specified <paramref name="path"/>
        /// </summary>
        /// <param name="entity">The entity being correlated</param>
        /// <param name="path">The Graph path which correlation will be performed by</param>
        private async Task<IEnumerable<GraphObject>> GetCorrelatedItemsAsync(GraphObject entity, string path)
        {
            // Correlation requires the type to have a string correlationId and the entity a
            // non-empty value; otherwise an empty array is returned without a query.
            try
            {
                if (!IsCorrelationAvailable(entity.GetObjectType()))
                {
                    return Array.Empty<GraphObject>();
                }

                var correlationId = entity.Get<string>(nameof(riskAlert.correlationId));
                if (string.IsNullOrEmpty(correlationId))
                {
                    return Array.Empty<GraphObject>();
                }

                // Finds other objects with the same escaped correlationId, excluding the entity by
                // id.
                var options = new[]
                {
                    new FilterOption($"{nameof(riskAlert.correlationId)} eq '{UriHelper.EscapeValue(correlationId)}' and id ne '{entity.GetId()}'")
                };

                return await requestService.SearchAllAsync(path, default, options);
            }
            catch (Exception ex)
            {
                // Failures are logged and end in an empty result instead of an exception.
                logger.Warn("Failed to get related items:", ex);
            }

            return Array.Empty<GraphObject>();
        }

        /// <summary>
        /// Propagates the severity of <paramref name="entity"/> to the alerts of correlated items
        /// </summary>
        /// <param name="entity">Entity related to the <paramref name="rule"/></param>
        /// <param name="rule">Effective alerting rule</param>
        private async Task CorrelateAlertedItemsAsync(GraphObject entity,
            EffectiveAlertRule rule)
        {
            // Raises the entity's severity to the highest severity among the alerts of objects
            // that share its correlationId.
            try
            {
                var typeName = rule.TargetType.FullTypeName();
                // Checked against the rule's target type, which must support both correlation and
                // an alerts collection.
                if (!IsCorrelationAvailable(typeName) || !IsAlertLinkAvailable(typeName))
                {
                    return;
                }

                var correlationId = entity.Get<string>("correlationId");
                if (string.IsNullOrEmpty(correlationId))
                {
                    return;
                }

                var options = new QueryOption[]
                {
                    new FilterOption($"correlationId eq '{UriHelper.EscapeValue(correlationId)}' and id ne '{entity.GetId()}'"),
                    new ExpandOption("alerts")
                };

                // Objects without alerts are dropped, the rest are flattened into a single
                // sequence of alerts.
                var correlatedAlerts = (await requestService.SearchAllAsync(rule.Path, default, options))
                    .Select(c => c.Get<IEnumerable<GraphObject>>("alerts"))
                    .Where(a => a is not null && a.Any())
                    .SelectMany(a => a);

                // Alerts reached through several correlated objects are handled once; each call
                // only raises severity, so the entity ends at the maximum.
                foreach (var item in correlatedAlerts.DistinctBy(a => a.GetId()))
                {
                    await PropagateSeverityAsync(entity, item);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get related items:", ex);
            }
        }

        /// <summary>
        /// Sets the status of pending alerts with the <paramref name="correlationId"/> to "dismissed"
        /// </summary>
        /// <param name="correlationId">Correlation Id</param>
        /// <param name="excludedAlertIds">Ids of alerts being excluded from the update</param>
        public async Task DismissRelatedAlertsAsync(string correlationId, params string[] excludedAlertIds)
        {
            // An empty correlation id matches nothing, so no query is made.
            if (string.IsNullOrEmpty(correlationId))
            {
                return;
            }

            try
            {
                // Only alerts still in status new are dismissed; e.g. id "c1" excluding "a1" gives
                // correlationId eq 'c1' and status eq 'new' and id ne 'a1'.
                var filter = $"{nameof(alert.correlationId)} eq '{UriHelper.EscapeValue(correlationId)}' and {nameof(alert.status)} eq '{alertStatus.@new}'";
                if (excludedAlertIds?.Any() is true)
                {
                    var excludeValues = string.Join(" and ", excludedAlertIds.Select(id => $"id ne '{id}'"));
                    filter += " and " + excludeValues;
                }

                // Only objectPath is selected, because dismissal needs nothing else.
                var items = await requestService.SearchAllAsync(GraphPath.Alerts,
                    new[] { nameof(alert.objectPath) },
                    new FilterOption[] { new (filter) });

                if (!items.Any())
                {
                    return;
                }

                // Sequential; DismissAlertAsync logs its own failures, so one failed alert does
                // not stop the rest.
                foreach (var item in items)
                {
                    await DismissAlertAsync(item);
                }

            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to dismiss related alerts.", ex);
            }
        }

        /// <summary>
        /// Set new status of the object to "dismissed"
        /// </summary>
        /// <param name="alertItem">Target object</param>
        private async Task DismissAlertAsync(GraphObject alertItem)
        {
            try
            {
                // The update object carries only the status, so no other alert fields are sent.
                var update = new alert
                {
                    status = alertStatus.dismissed
                };

                await requestService.UpdateAsync(alertItem.GetObjectPath(), update, true);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to dismiss alert {alertItem}", ex);
            }
        }

        /// <summary>
        /// Set new severity of a <paramref name="matchedItem"/> to the maximum severity of the <paramref name="alert"/>
        /// </summary>
        /// <param name="matchedItem">Target object</param>
        /// <param name="alert">The alert being raised</param>
        public async Task PropagateSeverityAsync(GraphObject matchedItem, GraphObject alert)
        {
            // Only types whose severity is an enum are updated; a missing severity on either side
            // reads as none.
            if (IsSeverityAvailable(matchedItem.GetObjectType()))
            {
                var alertSeverity = alert.Get("severity", severity.none);
                var itemSeverity = matchedItem.Get("severity", severity.none);
                // Severity only ever rises here; equal or higher item severity leaves the item
                // unchanged.
                if (itemSeverity < alertSeverity)
                {
                    var update = new GraphObject();
                    update.Set("severity", alertSeverity, false);

                    // The update action gets a precondition that the stored severity is still
                    // below the new value, run with ExecutionFlow.Async.
                    var parameters = new Dictionary<string, object?>
                    {
                        ["object"] = update,
                        ["partialUpdate"] = true,
                        ["preCondition"] = $"severity lt cyverex.graph.severity'{alertSeverity}'"
                    };

                    await requestService.ExecuteActionAsync(
                        GraphPath.Build(matchedItem.GetObjectPath(), "cyverex.graph.updateWithPreCondition"),
                        parameters,
                        ExecutionFlow.Async);
                }
            }
        }

        /// <summary>
        /// Links the alert, addressed by id under GraphPath.Alerts, into the item's alerts
        /// collection when its type has one; otherwise completes at once.
        /// </summary>
        public Task LinkAlertAsync(GraphObject matchedItem, GraphObject alert)
        {
            if (IsAlertLinkAvailable(matchedItem.GetObjectType()))
            {
                return requestService.LinkAsync(GraphPath.Build(matchedItem.GetObjectPath(), "alerts"),
                    GraphPath.Build(GraphPath.Alerts, alert.GetId()),
                    ExecutionFlow.Async);
            }

            return Task.CompletedTask;
        }

        public async Task ProcessNewAlertAsync(
            alert alert,
            executionRecord executionRecord,
            GraphObject targetObject,
            bool propagateSeverity,
            bool dismissRelatedAlerts,
            bool linkAlertToTarget)
        {
            // Fixed order: event log, severity, link to target, dismiss related, then link to the
            // execution record. Failures in severity propagation or target linking propagate and
            // skip the later steps.
            ReportToEventLog(alert);

            if (propagateSeverity)
            {
                await PropagateSeverityAsync(targetObject, alert);
            }

            if (linkAlertToTarget)
            {
                await LinkAlertAsync(targetObject, alert);
            }

            if (dismissRelatedAlerts)
            {
                // The new alert's own id is excluded, so it is not dismissed together with its
                // related alerts.
                await DismissRelatedAlertsAsync(alert.correlationId, alert.id);
            }

            try
            {
                await requestService.LinkAsync(
                    GraphPath.Build(executionRecord.GetObjectPath(), "generatedAlerts"),
                    alert.GetObjectPath());
            }
            catch (Exception ex)
            {
                // Only this last link is caught; its failure is logged and the alert stays as
                // created.
                logger.Warn($"Failed to link {alert} to {executionRecord}", ex);
            }
        }

        private void ReportToEventLog(alert alert)
        {
            // Writes only when event logging is enabled and alert settings exist with disabled
            // exactly false; null alert settings skip the write.
            if (_eventLogService.Settings.disabled || _eventLogService.Settings.alertSettings?.disabled is not false)
            {
                return;
            }

            // A GraphObject clone of the alert is serialized as the event text, with the alert's
            // severity as event level.
            var entry = _jsonSerializer.Serialize(alert.Clone<GraphObject>(), true);

            _alertEventLog.WriteEvent(alert.severity, GenerateEventId(alert),
                entry);
        }

        private static EventLogId GenerateEventId(alert alert)
        {
            // Change and risk alerts get their own event ids; any other alert type is reported as
            // a system alert.
            return alert.GetObjectType() switch
            {
                "cyverex.graph.changeAlert" => EventLogId.NewChangeAlert,
                "cyverex.graph.riskAlert" => EventLogId.NewRiskAlert,
                _ => EventLogId.NewSystemAlert
            };
        }

        /// <summary>
        /// Checks <paramref name="suppressionTemplate"/> and <paramref name="targetObject"/> against alert suppression rules.
        /// </summary>
        /// <param name="suppressionTemplate">Suppression template to check for suppression</param>
        /// <param name="ruleId">Rule Id</param>
        /// <param name="variables">Current variables replacement context.</param>
        /// <param name="targetObject">Object to check for suppression</param>
        /// <returns>Suppression check result</returns>
        public async Task<SuppressionCheckResult> CheckSuppressionAsync(
            ISuppressionKeysContainer suppressionTemplate,
            string ruleId,
            IVariables variables,
            GraphObject? targetObject)
        {
            // Both templates are expanded with the variables and hashed; a template that is null
            // or empty gives a null key.
            var checkResult = new SuppressionCheckResult
            {
                AlreadyRaised = false,
                suppressionKey = await GetSuppressionKeyValue(suppressionTemplate.suppressionKey, variables),
                suppressionResolvedKey = await GetSuppressionKeyValue(suppressionTemplate.suppressionResolvedKey, variables)
            };

            // Without a template key, a fallback key is the hash of type + id + rule id, e.g. "T"
            // + "5" + "r1" hashed from "T5r1".
            if (string.IsNullOrEmpty(checkResult.suppressionKey) && targetObject is not null)
            {
                var objectType = targetObject?.GetObjectType();
                var objectId = targetObject?.GetId();

                if (!string.IsNullOrEmpty(objectType) && !string.IsNullOrEmpty(objectId))
                {
                    checkResult.suppressionKey = (objectType + objectId + ruleId).ToBase64Hash();
                }
            }

            // With a key, stored alerts are matched by suppression keys; without one, the target's
            // own alerts collection is checked; with neither, AlreadyRaised stays false.
            if (!string.IsNullOrEmpty(checkResult.suppressionKey))
            {
                checkResult.AlreadyRaised = await IsRaisedAsync(checkResult, ruleId);
            }
            else if (targetObject is not null)
            {
                checkResult.AlreadyRaised = await IsRaisedAsync(targetObject, ruleId);
            }

            return checkResult;
        }

        private async Task<string?> GetSuppressionKeyValue(string suppressionTemplate, IVariables variables)
        {
            if (!string.IsNullOrEmpty(suppressionTemplate))
            {
                // The variable-expanded text is hashed, so the key stored on alerts is the hash
                // rather than the expanded text.
                return (await variables.ExpandAsync(suppressionTemplate)).ToBase64Hash();
            }

            return null;
        }

        /// <summary>
        /// Checks if an alert with the specified <paramref name="ruleId"/> is already raised for the <paramref name="matchedItem"/>
        /// </summary>
        /// <param name="matchedItem">Target object</param>
        /// <param name="ruleId">Rule Id</param>
        /// <returns>True if the object has already landed an alert</returns>
        public async Task<bool> IsRaisedAsync(GraphObject matchedItem, string ruleId)
        {
            // Types without an alerts collection, or objects without a path, are never reported as
            // raised.
            if (!IsAlertLinkAvailable(matchedItem.GetObjectType()))
            {
                return false;
            }

            var path = matchedItem.GetObjectPath();
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                // Any linked alert with the same rule id counts, whatever its status.
                var filter = $"{nameof(riskAlert.ruleId)} eq '{ruleId}'";

                var item = await requestService.QueryFirstAsync(GraphPath.Build(path, "alerts"), filter, new[] { nameof(alert.id) },
                    ExecutionFlow.PreferSync);

                return item is not null;
            }
            catch (Exception ex)
            {
                // On failure the check reports not raised, so the alert may be raised again.
                logger.Warn($"Alerts: Failed to check alert state. Rule: {ruleId} Entity: {matchedItem}", ex);
            }

            return false;
        }

        /// <summary>
        /// Checks if an alert with the specified <paramref name="suppression"/> is already raised.
        /// </summary>
        /// <param name="suppression">Suppression keys</param>
        /// <param name="ruleId">Rule Id</param>
        /// <returns>True if an alert is already raised</returns>
        public async Task<bool> IsRaisedAsync(ISuppressionKeysContainer suppression, string ruleId)
        {
            // Example: key K, resolved key R, rule r gives ruleId eq 'r' and ((suppressionKey eq
            // 'K' and status eq 'new') or (suppressionResolvedKey eq 'R' and status eq
            // 'resolved')).
            try
            {
                var sb = new StringBuilder();

                var suppressionKey = suppression.suppressionKey;
                var suppressionResolvedKey = suppression.suppressionResolvedKey;

                sb.Append($"({nameof(alert.suppressionKey)} eq '{UriHelper.EscapeValue(suppressionKey)}' and {nameof(alert.status)} eq '{alertStatus.@new}')");
                // The resolved-key clause is added only when that key is set; otherwise only new
                // alerts with the key count.
                if (!string.IsNullOrEmpty(suppressionResolvedKey))
                {
                    sb.Append($" or ({nameof(alert.suppressionResolvedKey)} eq '{UriHelper.EscapeValue(suppressionResolvedKey)}' and {nameof(alert.status)} eq '{alertStatus.resolved}')");
                }

                string filter = $"{nameof(alert.ruleId)} eq '{UriHelper.EscapeValue(ruleId)}' and ({sb})";

                var item = await requestService.QueryFirstAsync(GraphPath.Alerts, filter, new[] { nameof(alert.id) }, ExecutionFlow.PreferSync);

                return item is not null;
            }
            catch (Exception ex)
            {
                var keys = suppression.suppressionKey + ", Key for Resolved " + suppression.suppressionResolvedKey;
                logger.Warn($"Alerts: Failed to check if alert already raised state. Key: " + keys, ex);
            }

            // Query failures are logged and reported as not raised.
            return false;
        }

        /// <summary>
        /// Runs a rule in test mode for every mode flag set in execMode; each flag must also be
        /// present in the rule's ruleType or a BadRequestException is thrown.
        /// </summary>
        public async Task TestAsync(string ruleId, alertRuleType execMode, GraphObject? entity)
        {
            var rule = await requestService.GetAsync<alertRule>(GraphPath.Build(GraphPath.AlertRules, ruleId), new[]
            {
                nameof(alertRule.id),
                nameof(alertRule.name),
                nameof(alertRule.ruleType)
            });

            if (execMode.HasFlag(alertRuleType.realTime))
            {
                if (!rule.ruleType.HasFlag(alertRuleType.realTime))
                {
                    throw new BadRequestException(Errors.TestRule_DoesntNotSupportRealtime);
                }

                // Real-time test runs the given entity through the normal pipeline narrowed to
                // this rule with the test flag set.
                await ProcessEntityAsync(entity, null, ruleId);
            }

            if (execMode.HasFlag(alertRuleType.scheduled))
            {
                if (!rule.ruleType.HasFlag(alertRuleType.scheduled))
                {
                    throw new BadRequestException(Errors.TestRule_DoesntNotSupportScheduled);
                }

                // Scheduled test starts the system job found by a fixed template id, with
                // arguments that list only this rule and enable test mode.
                var jobItem = await jobServices.GetJobByTemplateIdAsync<job>("8815a128-11c8-4ff0-84d9-c98fd0e9b213");

                var args = new ruleParameters();
                args.SetFullActionValue<rulesExecutionActionConfig>(
                    action => action.rules,
                    new[]
                    {
                        new scheduledRuleAction
                        {
                            rule = new softLink
                            {
                                id = rule.id,
                                objectName = rule.name,
                            }
                        }
                    });

                args.SetFullActionValue<rulesExecutionActionConfig>(a => a.testMode, true);

                await jobServices.StartSystemJobAsync(jobItem.id, Messages.Alerting_TestRuleExecution, false, args);
            }
        }

        /// <summary>
        /// A null type is cached under the empty string; the value is true only when the type has a
        /// severity property of enum kind.
        /// </summary>
        private bool IsSeverityAvailable(string? objectType)
        {
            return severityTypes.GetOrAdd(objectType ?? string.Empty, _ =>
            {
                var type = schema.GetEntityType(objectType);
                if (type is null)
                {
                    return false;
                }

                return schema.GetStructuredProperty(type, nameof(alert.severity))?.Type.Definition.TypeKind == EdmTypeKind.Enum;
            });
        }

        private bool IsAlertLinkAvailable(string? objectType)
        {
            // Empty types return false before the cache, so no empty key is stored here.
            if (objectType.IsEmpty())
            {
                return false;
            }

            // True only when the type has an "alerts" navigation property that is a collection.
            return alertLinkTypes.GetOrAdd(objectType, _ =>
            {
                var type = schema.GetEntityType(objectType);
                if (type is null)
                {
                    return false;
                }

                var prop = schema.GetNavigationProperty(type, "alerts");
                return prop is not null && prop.Type.IsCollection();
            });
        }

        private bool IsCorrelationAvailable(string? objectType)
        {
            // True only when the type has a correlationId structural property of string type.
            return correlationTypes.GetOrAdd(objectType ?? string.Empty, _ =>
            {
                var type = schema.GetEntityType(objectType);
                if (type is null)
                {
                    return false;
                }

                var prop = schema.GetStructuredProperty(type, nameof(riskAlert.correlationId));
                return prop is not null && prop.Type.Definition.IsString();
            });
        }

        /// <summary>
        /// Shared entry point for synchronous batches and the queue consumer; params without
        /// targets or without a rule are ignored.
        /// </summary>
        private async Task ProcessRuleAsync(RuleExecutionParams ruleParams)
        {
            if (ruleParams is null || ruleParams.Targets?.Any() is not true)
            {
                return;
            }

            var rule = ruleParams.Rule;
            if (rule is null)
            {
                return;
            }

            try
            {
                var items = await MatchedItemsAsync(ruleParams);

                if (items is not null && items.Any())
                {
                    // Matched items run with at most MaxParallelRunCount concurrent job starts.
                    await items.PartitionAsync(MaxParallelRunCount, item => RunRuleAsync(ruleParams, item));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the batch or queue continues with other
                // rules.
                logger.Warn($"Failed to process rule {rule.Name}. Target count: {ruleParams.Targets.Length}", ex);
            }
        }

        private async Task<IEnumerable<MatchedEntity>?> MatchedItemsAsync(RuleExecutionParams ruleParams)
        {
            var rule = ruleParams.Rule;
            // Targets fully matched during pre-filtering are used as they are, without another
            // query.
            var matchedItems = ruleParams.Targets.Where(a => a.FilterFullyMatched && a.Entity is not null).Select(a => a.Entity!).ToList();
            try
            {
                // Targets not yet matched are identified by id only and must be confirmed by the
                // rule's query filter.
                var unmatched = ruleParams.Targets.Where(a => !a.FilterFullyMatched && a.Id is not null).Select(a => a.Id!).ToList();

                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"Processing alerting rule '{rule.Name}' Matched targets: {matchedItems.Count} Non-Matched targets: {unmatched.Count}");
                }

                // Each runtime filtering kind is used only when flagged in FilterKind and its
                // filter or script is present.
                var checkFilter = rule.FilterKind.HasFlag(alertRuleRuntimeFiltering.query) && rule.Filter is not null;
                var checkScript = rule.FilterKind.HasFlag(alertRuleRuntimeFiltering.script) && rule.Script is not null;

                // Without the query filter enabled, unmatched ids are not looked up and produce no
                // matches.
                if (checkFilter && unmatched.Any())
                {
                    var options = new List<QueryOption>();
                    // All unmatched ids are fetched in one query, combined with the rule's filter
                    // by CreateFilter.
                    options.Add(CreateFilter(rule, Filter.Or(unmatched.Select(a => $"id eq '{a}'"))));

                    string[]? select = null;
                    if (checkScript)
                    {
                        // When a script will run, lastState is expanded in the same query to spare
                        // ExtendMatchedItemsAsync a fetch.
                        options.Add(new ExpandOption(matchExpandProps));
                    }

                    matchedItems.AddRange(await requestService.SearchAllAsync(ruleParams.Rule.Path, select, options));
                }

                // With a script, each target is replaced by its transformed item and the original
                // kept as trigger.
                if (checkScript && matchedItems.Any())
                {
                    await ExtendMatchedItemsAsync(rule, matchedItems);

                    return await TransformWithScriptAsync(rule, matchedItems);
                }
            }
            catch (Exception ex)
            {
                // On failure the items matched so far are still returned below as plain pairs.
                logger.Warn($"Failed to process rule {rule.Name}. Target count: {ruleParams.Targets.Count()}", ex);
            }

            // Without a script each entity is both target and trigger.
            return matchedItems.Select(a => new MatchedEntity { Target = a, Trigger = a }).ToArray();
        }

        private async Task<IEnumerable<MatchedEntity>> TransformWithScriptAsync(EffectiveAlertRule rule, IEnumerable<GraphObject> matchedItems)
        {
            try
            {
                // A rule without id passes an empty identifier to the scripting service.
                var identifier = rule.Id ?? string.Empty;

                return (await scriptingService.TransformItemsAsync(matchedItems, rule.Script, rule.Rule, identifier))
                        .Select(a => new MatchedEntity { Target = a.Transformed, Trigger = a.Orginal })
                        .ToArray();
            }
            catch (Exception ex)
            {
                // A failed transform yields an empty list, so no job is started for this rule.
                logger.Error($"Items found by rule cannot be transformed with script '{rule.Script?.objectPath}'", ex);
            }

            return new List<MatchedEntity>();
        }

        private async Task ExtendMatchedItemsAsync(EffectiveAlertRule rule, IEnumerable<GraphObject> matchedItems)
        {
            // Only items missing any expand property are re-fetched, all in one query by id.
            var toExtend = matchedItems.Where(mi => !matchExpandProps.All(a => mi.IsValueSet(a)));
            if (toExtend.Any())
            {
                var filter = Filter.Or(toExtend.Select(item => $"id eq '{item.GetId()}'"));
                var found = await requestService.SearchAllAsync(rule.Path, new[] { "id" }, new QueryOption[]
                {
                    new FilterOption(filter),
                    new ExpandOption(matchExpandProps)
                });

                // Values are copied onto the existing items in place; items not found in the
                // result keep their missing values.
                foreach (var item in toExtend)
                {
                    var f = found.FindById(item.GetId()!);
                    if (f is not null)
                    {
                        MoreLinq.MoreEnumerable.ForEach(matchExpandProps, ep => item.Set(ep, f.Get(ep), false));
                    }
                }
            }
        }

        private async Task ProcessSynchronousRulesAsync(IEnumerable<RuleExecutionParams> ruleParams)
        {
            // Processes up to MaxParallelProcessingCount rules at a time and completes when all
            // have finished.
            await ruleParams.PartitionAsync(MaxParallelProcessingCount, ProcessRuleAsync);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The queue consumer calls ProcessRuleAsync for each queued item; the cancellation
            // token is not forwarded.
            return queue.StartAsync(ProcessRuleAsync, MaxQueueSize, MaxParallelProcessingCount, MaxQueueTimeout);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return queue.StopAsync();
        }

        /// <summary>
        /// With no rule filter the id filter stands alone; otherwise both must hold.
        /// </summary>
        private static FilterOption CreateFilter(EffectiveAlertRule rule, string filter)
        {
            if (string.IsNullOrEmpty(rule.Filter))
            {
                return new FilterOption(filter);
            }

            return new FilterOption(Filter.And(rule.Filter, filter));
        }

        /// <summary>
        /// Synchronous rules finish before asynchronous ones are queued; both sets are materialized
        /// first so each is evaluated once.
        /// </summary>
        private async Task ProcessEntityRulesAsync(IEnumerable<RuleExecutionParams> rules)
        {
            var items = rules.Where(a => a.Synchronous).ToArray();
            var asyncRules = rules.Where(a => !a.Synchronous).ToArray();

            if (items.Any())
            {
                await ProcessSynchronousRulesAsync(items);
            }

            if (asyncRules.Any())
            {
                await queue.QueueAsync(asyncRules);
            }
        }

        /// <summary>
        /// Builds params with the entity as single target and decides in memory whether the rule
        /// can match, returning null to drop it.
        /// </summary>
        private RuleExecutionParams? PerformPreFiltering(EffectiveAlertRule rule, GraphObject? entity)
        {
            var ruleParams = new RuleExecutionParams
            {
                Rule = rule,
                Targets = new[] { new RuleTargetItem
                    {
                        Id = entity.GetId(),
                        Entity = entity,
                    }
                }
            };

            // An entity without id cannot be matched or queried, so the rule is dropped.
            if (ruleParams.Targets[0].Id == null)
            {
                return null;
            }

            // Without query options the target stays not fully matched and is later checked by
            // query.
            if (rule.QueryOptions is null || entity is null)
            {
                return ruleParams;
            }

            try
            {
                // Filters supported at runtime are evaluated against the entity in memory; a match
                // marks the target fully matched so no query is needed.
                if (rule.RuntimeFilterSupported)
                {
                    var items = rule.QueryOptions.ApplyToGraph(new[] { entity });
                    var match = items?.Any() is true;
          
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug($"Runtime filter match result: {match} Rule: {rule.Name} Entity: {entity}");
                    }
                    else if (match)
                    {
                        logger.Info($"Runtime filter matched. Rule: {rule.Name} Entity: {entity}");
                    }

                    // A failed in-memory match drops the rule for this entity at once.
                    if (!match)
                    {
                        return null;
                    }

                    ruleParams.Targets[0].FilterFullyMatched = match;
                    return ruleParams;
                }
            }
            catch (Exception ex)
            {
                // An evaluation failure is logged and falls through to nested-type checks, leaving
                // the target for a query.
                logger.Warn($"Runtime filter matching failed. Rule: {rule.Name} Filter: {rule?.Filter} Entity: {entity}", ex);
            }

            // Rules without nested-type conditions, or entities without a nested type, are kept.
            if (rule.NestedTypes is null || !rule.NestedTypes.Any())
            {
                return ruleParams;
            }

            string? nestedType = entity.GetNestedType();
            if (string.IsNullOrEmpty(nestedType))
            {
                return ruleParams;
            }

            // Any one condition is enough; a null value or an unknown operator counts as a match,
            // e.g. "UserAccount" passes StartsWith "user".
            bool isMatch = rule.NestedTypes.Any(value =>
            {
                if (value.Value is null)
                {
                    return true;
                }

                switch (value.Operator)
                {
                    case FilterOperator.Equals:
                        return nestedType.Equals(value.Value, StringComparison.OrdinalIgnoreCase);
                    case FilterOperator.Contains:
                        return nestedType.Contains(value.Value, StringComparison.OrdinalIgnoreCase);
                    case FilterOperator.StartsWith:
                        return nestedType.StartsWith(value.Value, StringComparison.OrdinalIgnoreCase);
                }

                return true;
            });

            if (logger.IsDebugEnabled)
            {
                if (isMatch)
                {
                    logger.Debug($"Nested type pre-filtering included rule: {rule.Name} Filter: {rule?.Filter} Entity: {entity}");
                }
                else
                {
                    logger.Debug($"Nested type pre-filtering excluded rule: {rule.Name} Filter: {rule?.Filter} Entity: {entity}");
                }
            }

            return isMatch ? ruleParams : null;
        }

        /// <summary>
        /// Pairs the object a rule job acts on (Target) with the entity that caused it (Trigger),
        /// whose id keys the run cache; they are the same object unless a script transformed it.
        /// </summary>
        internal class MatchedEntity
        {
            internal GraphObject? Trigger { get; set; }
            internal GraphObject Target { get; set; }
        }
    }
}
