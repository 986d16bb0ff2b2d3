/*
 * Fills in the condition filter of job notification rules, creates default rules for new jobs, and
 * handles the "addRecordNotificationRule" action. When a job notification rule is created or
 * updated and its executionResults, executionStates or runModes properties are present, those
 * lists are turned into expressions in the rule's commonConditions before it is stored. After a
 * job entity is created, the notification rule service is asked for default rules. The action
 * builds one rule from its parameters and records it as the request's result. The three entity
 * types are looked up once, in the constructor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Alerting.NotificationRules
{
    internal sealed class JobNotificationRulePolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType jobType;
        private readonly IEdmEntityType jobNotificationRuleType;
        private readonly IEdmEntityType notificationRuleType;
        private readonly IRequestService requestService;
        private readonly ISchema schema;
        private readonly IJobNotificationRuleService notificationRuleService;

        public JobNotificationRulePolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService,
            IJobNotificationRuleService notificationRuleService)
            : base(
                logger,
                PolicyType.Default,
                BuiltinPolicyId.JobNotificationRule)
        {
            jobNotificationRuleType = schema.GetEntityType("cyverex.graph.jobNotificationRule");
            notificationRuleType = schema.GetEntityType("cyverex.graph.notificationRule");
            jobType = schema.GetEntityType("cyverex.graph.job");
            this.requestService = requestService;
            this.schema = schema;
            this.notificationRuleService = notificationRuleService;
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // Only entity updates are handled. The rule's path is passed on so the stored rule can
            // be loaded and the partial update merged over it.
            if (request is UpdateEntityRequest rur && IsJobRuleType(rur.Item, request.Path))
            {
                await UpdateConditionFilterAsync(rur.Item, request.Path.ToString(true));
            }
        }

        public override async Task PreCreateAsync(CreateRequest request)
        {
            if (IsJobRuleType(request.Item, request.Path))
            {
                // On create there is no stored rule, so a null path makes the incoming item count
                // as the whole rule.
                await UpdateConditionFilterAsync(request.Item, null);
            }
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            // Entity types derived from job also pass this check and get default rules.
            if (!request.EntityType.IsOrInheritsFrom(jobType))
            {
                return;
            }

            GraphObject entity = request.CreatedEntity;

            // Errors are logged as warnings and swallowed, so creating the job still succeeds when
            // default rules cannot be assigned.
            try
            {
                if (entity?.ToDerivedType<job>(schema) is job job)
                {
                    await notificationRuleService.CreateDefaultRulesAsync(job);
                }
            }
            catch (System.Exception e)
            {
                logger.Warn($"Failed to assign job notification rules. Job: {entity}", e);
            }
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (request.IsMatch("addRecordNotificationRule", jobNotificationRuleType))
            {
                // Each parameter has a fallback when it is missing: no result, no severity, empty
                // subject and body, and no alert.
                var result = request.GetParameter("executionResult", executionResult.none);
                var severity = request.GetParameter("severity", Schema.Contracts.severity.none);
                string subject = request.GetParameter("subject", string.Empty);
                string body = request.GetParameter("body", string.Empty);
                bool createAlert = request.GetParameter("createAlert", false);
                var channels = request.GetCollectionParameter<softLink>("channels");

                // A missing severity is derived from the result. If it is still none after that,
                // the request is rejected.
                if (severity == Schema.Contracts.severity.none)
                {
                    severity = result.ToSeverity();
                }

                if (severity == Schema.Contracts.severity.none)
                {
                    throw new BadRequestException();
                }

                // The rule is attached to the job whose key is the last job-typed key in the
                // request path. If there is no such key, the request is rejected.
                string jobKey = request.Path.LastKeyByType(jobType);
                if (string.IsNullOrEmpty(jobKey))
                {
                    throw new BadRequestException();
                }

                executionState? state = null;
                // A rule for a concrete result is limited to finished (idle) runs; with an Unknown
                // result no state filter is set.
                if (result != executionResult.none)
                {
                    // define run as always failed execution info rule by default
                    state = executionState.idle;
                }

                jobNotificationRule createdRule = await notificationRuleService.CreateRuleAsync(jobKey, result, state, default, severity, subject, body, createAlert, channels);

                // The created rule becomes the action's result, and this policy's Id is recorded
                // as the handler.
                request.SetResult(createdRule);
                request.SetHandlerId(Id);
            }
        }

        private bool IsJobConditionAffected(GraphObject rule)
        {
            // The conditions are rebuilt only when at least one of these three list properties is
            // set.
            return rule.IsAnySet("executionResults", "executionStates", "runModes");
        }

        private bool IsJobRuleType(GraphObject entity, IRequestPath path)
        {
            // Matches requests made directly on the job notification rule type. It also matches
            // requests on the base notification rule type (or a type derived from it) when the
            // item's own object type is jobNotificationRule.
            return path.EntityType == jobNotificationRuleType
                   || (path.EntityType.IsOrInheritsFrom(notificationRuleType)
                       && entity.IsObjectType("cyverex.graph.jobNotificationRule"));
        }

        private async Task<jobNotificationRule> GetRuleAsync(GraphObject rule, string rulePath)
        {
            // No path (create): the request item already is the full rule. With a path (update):
            // the stored rule is fetched and the request's properties are merged over it, so
            // unchanged lists still take part in the conditions.
            if (string.IsNullOrEmpty(rulePath))
            {
                return rule.ToDerivedType<jobNotificationRule>();
            }

            var requestedRule = await requestService.GetAsync<jobNotificationRule>(rulePath);
            requestedRule.Merge(rule);

            return requestedRule;
        }

        private async Task UpdateConditionFilterAsync(GraphObject requestProps, string rulePath)
        {
            // we do not change the request if following props are not modified
            if (!IsJobConditionAffected(requestProps))
            {
                return;
            }

            jobNotificationRule rule = await GetRuleAsync(requestProps, rulePath);

            // Only rules whose targetType is "cyverex.graph.jobRecord" are accepted. A missing or
            // different target is a bad request.
            if (string.IsNullOrEmpty(rule.targetType) || !"cyverex.graph.jobRecord".Equals(rule.targetType))
            {
                throw new BadRequestException();
            }

            // Existing conditions are kept so that unrelated expressions survive; a new object is
            // used only when the rule has none.
            commonConditions conditions = rule.commonConditions ?? new commonConditions();

            // Maps one list property of the rule to one condition expression. A set list whose
            // entries are not all the none value replaces the expression with their string forms.
            // For example, two non-none results become a two-element string array. A list of only
            // none values, an empty list, an explicit null or a non-list value removes the
            // expression.
            void AddOrRemoveExpression(string rulePropName, string expressionPropName, object cleanValue)
            {
                object incomingPropValue = rule.Get(rulePropName);

                // A property that is null and not explicitly set was neither in the request nor in
                // the stored rule, so its expression is left as it is.
                if (incomingPropValue == null && !rule.IsValueSet(rulePropName))
                {
                    return;
                }

                IEnumerable<object> values = (incomingPropValue as IList)?.OfType<object>();

                // An empty list also removes the expression, because All returns true on an empty
                // sequence.
                if (values == null || values.All(c => Equals(c, cleanValue)))
                {
                    conditions.Remove(expressionPropName);
                }
                else
                {
                    conditions.Set(expressionPropName, values
                        .Select(x => x.ToString())
                        .ToArray(), false);
                }
            }

            AddOrRemoveExpression("executionResults", "executionResult", executionResult.none);
            AddOrRemoveExpression("executionStates", "executionState", executionState.none);
            AddOrRemoveExpression("runModes", "runMode", ruleRunMode.none);

            // Only the request item is changed. The merged rule is a working copy, so the rebuilt
            // conditions must be written back onto the request to be stored.
            requestProps.Set("commonConditions", conditions, false);
        }
    }
}
