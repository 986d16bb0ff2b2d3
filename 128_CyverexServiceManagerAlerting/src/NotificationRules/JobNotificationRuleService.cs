/*
 * Creates notification rules for a job, either from explicit conditions or from the rule templates
 * that match the job. Explicit conditions become a rule through the templates object. Every rule
 * is filed under the job's notificationRules graph path with a name made unique there, then passed
 * to the notification rule service with its connector links. Default connectors are looked up once
 * per call to CreateDefaultRulesAsync, and only when some template asks for them. Lookup failures
 * are logged and give fewer connectors instead of stopping rule creation.
 */
namespace Cyverex.ServiceManager.Alerting.NotificationRules
{
    using Cyverex.ServiceManager.Alerting.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    public class JobNotificationRuleService : IJobNotificationRuleService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IJobNotificationRuleTemplates ruleTemplates;
        private readonly INotificationRuleService notificationRuleService;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobNotificationRuleService"/> class.
        /// </summary>
        /// <param name="logger">The log4net logger instance.</param>
        /// <param name="requestService">The request service.</param>
        /// <param name="ruleTemplates">The rule templates.</param>
        /// <param name="notificationRuleService">The notification rule service.</param>
        public JobNotificationRuleService(ILog logger, IRequestService requestService, IJobNotificationRuleTemplates ruleTemplates, INotificationRuleService notificationRuleService)
        {
            this.logger = logger;
            this.ruleTemplates = ruleTemplates;
            this.notificationRuleService = notificationRuleService;
            this.requestService = requestService;
        }

        /// <inheritdoc/>
        public async Task<jobNotificationRule> CreateRuleAsync(string jobId, executionResult? resultCondition, executionState? stateCondition, ruleRunMode? modecondition, severity severity, string subject, string body, bool createAlert, IEnumerable<softLink> connectorLinks)
        {
            // A null or none condition becomes a null array, so the rule does not filter on that
            // dimension. For example, resultCondition failure and stateCondition running give
            // results [failure], states [running] and a null run mode filter. The final argument
            // is true only when the state condition is running.
            var rule = this.ruleTemplates.AllocateRule(jobId, ToConditionArray(resultCondition, executionResult.none), ToConditionArray(stateCondition, executionState.none), ToConditionArray(modecondition, ruleRunMode.none), severity, subject, body, createAlert, stateCondition.GetValueOrDefault() == executionState.running);

            return await this.CreateRuleAsync(jobId, rule, connectorLinks);
        }

        /// <inheritdoc/>
        public async Task<jobNotificationRule> CreateRuleAsync(string jobId, jobNotificationRule rule, IEnumerable<softLink> connectors)
        {
            var rulesPath = GraphPath.Build(GraphPath.Jobs, jobId, "notificationRules");

            // The name must be made unique under rulesPath, which is why the path is built first;
            // a rule without a name falls back to "Notification".
            rule.name = await this.requestService.GenerateUniqueNameAsync(rulesPath, rule.name ?? "Notification");

            return await this.notificationRuleService.CreateRuleAsync(rule, connectors, rulesPath);
        }

        /// <inheritdoc/>
        public async Task CreateDefaultRulesAsync(job job)
        {
            // Jobs without an id get no rules and no error.
            if (string.IsNullOrEmpty(job?.id))
            {
                return;
            }

            var templates = await this.ruleTemplates.GetRuleTemplateAsync(job);

            if (templates == null || !templates.Any())
            {
                return;
            }

            // fetch default connectors
            IEnumerable<softLink> connectors = Enumerable.Empty<softLink>();
            // Skips both connector lookups when no template asks for connectors.
            if (templates?.Any(t => t.AssignConnectors) == true)
            {
                connectors = await this.GetDefaultConnectorsAsync();
            }

            // All rule creations start together and are awaited as a group, so an exception from
            // any one of them surfaces here. Templates that do not assign connectors pass null
            // rather than the fetched list.
            await Task.WhenAll(templates.Select(a => this.CreateRuleAsync(job.id, a.Rule, a.AssignConnectors ? connectors : null)));
        }

        /// <summary>
        /// Converts an optional condition into a filter array.
        /// </summary>
        /// <typeparam name="T">The condition type.</typeparam>
        /// <param name="value">The optional condition.</param>
        /// <param name="cleanValue">The value that stands for no condition.</param>
        /// <returns>The filter array, or null when no condition is set.</returns>
        internal static T[] ToConditionArray<T>(T? value, T cleanValue) where T : struct
        {
            // For example, (failure, none) gives [failure], while (none, none) or (null, none)
            // gives null.
            if (!value.HasValue || value.Equals(cleanValue))
            {
                return null;
            }

            return new[] { value.Value };
        }

        /// <summary>
        /// Returns list of default connectors.
        /// </summary>
        /// <returns>The default connectors.</returns>
        private async Task<IEnumerable<softLink>> GetDefaultConnectorsAsync()
        {
            var result = new List<softLink>();

            // Both lookups run before anything is added. If the Teams search throws, even a found
            // mail connector is dropped and the list comes back empty.
            try
            {
                // fetsh default mail connector
                var mailConnector = await this.requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.AlertConnectors, "cyverex.graph.getDefaultMailconnector"), null, ExecutionFlow.Awaitable) as Schema.Contracts.Models.GraphObject;

                // fetch first teams connector
                var filter = $"{Schema.Contracts.Constants.PropName.ObjectType} eq 'cyverex.graph.teamsConnector'";
                // Sorting on IsDisabled puts connectors for which it is false ahead of the others,
                // so an enabled Teams connector is chosen when one exists. FirstOrDefault yields
                // null when none match the filter.
                var teamsConnector = (await RequestServiceExtension.SearchAllAsync(this.requestService, GraphPath.AlertConnectors, new[] { "*" }, new FilterOption[] { new FilterOption(filter) }, ExecutionFlow.Awaitable)).OrderBy(a => a.IsDisabled())?.FirstOrDefault();

                // The mail lookup result is cast with as, so a result that is not a GraphObject is
                // null here and is skipped.
                if (mailConnector != null)
                {
                    result.Add(Schema.Contracts.Extensions.GraphExtension.ToSoftLink(mailConnector));
                }

                if (teamsConnector != null)
                {
                    result.Add(Schema.Contracts.Extensions.GraphExtension.ToSoftLink(teamsConnector));
                }
            }
            catch (Exception ex)
            {
                // The warning is logged and the method still returns the list.
                this.logger.Warn("Failed to retrieve channels", ex);
            }

            return result;
        }
    }
}
