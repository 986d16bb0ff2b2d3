namespace Cyverex.ServiceManager.Alerting.NotificationRules
{
    using Cyverex.ServiceManager.Alerting.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Resources;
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

    /// <summary>
    /// Implements the <see cref="IJobNotificationRuleTemplates" />
    /// </summary>
    public class JobNotificationRuleTemplates : IJobNotificationRuleTemplates
    {
        private readonly ILog logger;
        /// <summary>
        /// Job types are matched case-insensitively, so an objectType that differs only in case
        /// still finds its custom rule set.
        /// </summary>
        private readonly Dictionary<string, NotificationRuleTemplate[]> typeRules = new Dictionary<string, NotificationRuleTemplate[]>(StringComparer.OrdinalIgnoreCase);
        private NotificationRuleTemplate[] defaultRules;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobNotificationRuleTemplates"/> class.
        /// </summary>
        /// <param name="logger">The log4net logger instance.</param>
        public JobNotificationRuleTemplates(ILog logger)
        {
            this.logger = logger;
            // The templates are built once per instance, and every later call clones them, so the
            // shared arrays are never changed.
            this.InitDefaults();
        }

        /// <inheritdoc/>
        public Task<IEnumerable<NotificationRuleTemplate>> GetRuleTemplateAsync(job job)
        {
            if (string.IsNullOrEmpty(job?.id))
            {
                return Task.FromResult(Enumerable.Empty<NotificationRuleTemplate>());
            }

            NotificationRuleTemplate[] rules = null;

            // An unknown or empty job type falls back to the four default rules: success, failure,
            // warning and start.
            if (string.IsNullOrEmpty(job.objectType) || !this.typeRules.TryGetValue(job.objectType, out rules))
            {
                rules = this.defaultRules;
            }

            // The templates are returned as clones with the job id set, so the registered
            // templates stay job-neutral.
            return Task.FromResult((IEnumerable<NotificationRuleTemplate>)UpdateTemplates(job, rules));
        }

        /// <inheritdoc/>
        public jobNotificationRule AllocateRule(string jobId, executionResult[] executionResults, executionState[] executionStates, ruleRunMode[] ruleRunModes, severity severity, string subject, string body, bool createAlert, bool dismissRelatedAlerts, string advancedFilter = null)
        {
            // The rule has no template id or fixed name, so it cannot be mistaken for one of the
            // built-in templates.
            var rule = AllocateRuleImpl(null, null, executionResults, executionStates, ruleRunModes, severity, subject, body, createAlert, dismissRelatedAlerts, advancedFilter);
            AddJobFilter(jobId, rule);
            return rule;
        }

        /// <summary>
        /// Initializes the default and job type specific rule templates.
        /// </summary>
        private void InitDefaults()
        {
            this.defaultRules = new[]
            {
                this.AllocateSuccessRule(),
                this.AllocateFailureRule(),
                this.AllocateWarningRule(),
                this.AllocateStartRule(),
            };

            // Custom rules

            this.RegisterJobType("cyverex.graph.exportJob", this.AllocateFailureRule(), this.AllocateWarningRule() );
            // Registered with an empty rule set, so jobs of this type get no default rules at all,
            // instead of the defaults.
            this.RegisterJobType("cyverex.graph.singleDomainControllerBackupJob");
            this.RegisterJobType("cyverex.graph.singleDomainControllerRestoreJob");

            var dcSuccessRule = this.AllocateSuccessRule(Messages.Forest_BackupPlanNotificationSubjectSuccess, Messages.Forest_BackupPlanNotificationBodySuccess, assignConnectors: true);
            var dcFailedRule = this.AllocateFailureRule(Messages.Forest_BackupPlanNotificationSubjectFailed, Messages.Forest_BackupPlanNotificationBodyFailed, assignConnectors: true);
            var dcWarningRule = this.AllocateWarningRule(Messages.Forest_BackupPlanNotificationSubjectWarning, Messages.Forest_BackupPlanNotificationBodyWarning, assignConnectors: true);
            // Only the success, failure and warning rules get connectors here; the start rule
            // keeps assignConnectors false.
            this.RegisterJobType("cyverex.graph.domainControllersBackupJob", dcSuccessRule, dcFailedRule, dcWarningRule, this.AllocateStartRule());

            var recoverySuccessRule = this.AllocateSuccessRule(Messages.Forest_StandbyForestNotificationSubjectSuccess, Messages.Forest_StandbyForestNotificationBodySuccess, assignConnectors: true);
            var recoveryFailedRule = this.AllocateFailureRule(Messages.Forest_StandbyForestNotificationSubjectFailed, Messages.Forest_StandbyForestNotificationBodyFailed, assignConnectors: true);
            var recoveryWarningRule = this.AllocateWarningRule(Messages.Forest_StandbyForestNotificationSubjectWarning, Messages.Forest_StandbyForestNotificationBodyWarning, assignConnectors: true);
            var recoveryStartRule = this.AllocateStartRule(Messages.Alerting_JobStartSubject, Messages.Alerting_JobStartBody, assignConnectors: true);
            this.RegisterJobType("cyverex.graph.standbyForestRecoveryJob", recoverySuccessRule, recoveryFailedRule, recoveryWarningRule, recoveryStartRule);
        }

        /// <summary>
        /// Registers job type specific notification rules.
        /// </summary>
        /// <param name="jobType">The job type.</param>
        /// <param name="rules">The rules.</param>
        private void RegisterJobType(string jobType, params NotificationRuleTemplate[] rules)
        {
            // TryAdd keeps the first registration; if a job type is registered twice, the later
            // rules are ignored without an error.
            this.typeRules.TryAdd(jobType, rules);
        }

        /// <summary>
        /// Updates the templates with the specified job reference.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="defined">The defined rule templates.</param>
        /// <returns>The updated rule templates.</returns>
        private NotificationRuleTemplate[] UpdateTemplates(job job, NotificationRuleTemplate[] defined)
        {
            // An empty registered set gives an empty result, so CreateDefaultRulesAsync stops
            // early for that job type.
            if (defined == null || !defined.Any())
            {
                return Array.Empty<NotificationRuleTemplate>();
            }

            return defined.Select(r => UpdateTemplate(job, r)).ToArray();
        }

        /// <summary>
        /// Updates the template with the specified defined template.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <param name="defined">The defined template.</param>
        /// <returns>NotificationRuleTemplate.</returns>
        private NotificationRuleTemplate UpdateTemplate(job job, NotificationRuleTemplate defined)
        {
            var result = new NotificationRuleTemplate
            {
                AssignConnectors = defined.AssignConnectors,
            };

            if (defined.Rule != null)
            {
                // The rule is cloned because defined.Rule is shared by all jobs of this type, and
                // setting jobId on it directly would leak between jobs.
                result.Rule = defined.Rule.Clone<jobNotificationRule>();
                AddJobFilter(job?.id, result.Rule);
            }

            return result;
        }

        /// <summary>
        /// Assigns the job identifier to the specified rule.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="rule">The rule to change.</param>
        private void AddJobFilter(string jobId, jobNotificationRule rule)
        {
            // An empty job id leaves jobId unset instead of setting it to an empty string.
            if (!string.IsNullOrEmpty(jobId))
            {
                rule.jobId = jobId;
            }
        }

        /// <summary>
        /// Allocates start event rule.
        /// </summary>
        /// <param name="subject">An optional email subject.</param>
        /// <param name="body">An optional email body.</param>
        /// <param name="createAlert">Flag to create related alert.</param>
        /// <param name="assignConnectors">Flag to allow the default connector assignment.</param>
        private NotificationRuleTemplate AllocateStartRule(string subject = default, string body = default, bool createAlert = true, bool assignConnectors = false)
        {
            subject ??= Messages.Alerting_JobStartSubject;
            body ??= Messages.Alerting_JobStartBody;

            // Start rules fire while the job is still active and set dismissWithRelatedAlerts, so
            // their alert can be cleared when a related rule runs.
            var rule = AllocateRuleImpl("EB019B03-546B-4FB2-ACF2-8B1F40A6D23E", Messages.Alerting_JobStartedRuleName, null, new[] { executionState.running }, new[] { ruleRunMode.scheduled }, severity.informational, subject, body, createAlert, true);
            return new NotificationRuleTemplate
            {
                AssignConnectors = assignConnectors,
                Rule = rule,
            };
        }

        /// <summary>
        /// Allocates success event rule.
        /// </summary>
        /// <param name="subject">An optional email subject.</param>
        /// <param name="body">An optional email body.</param>
        /// <param name="createAlert">Flag to create related alert.</param>
        /// <param name="assignConnectors">Flag to allow the default connector assignment.</param>
        private NotificationRuleTemplate AllocateSuccessRule(string subject = default, string body = default, bool createAlert = true, bool assignConnectors = false)
        {
            subject ??= Messages.Alerting_JobSuccessSubject;
            body ??= Messages.Alerting_JobSuccessBody;

            var rule = AllocateRuleImpl("85EF6357-9F74-4796-829C-9AF2EBDE44B7", Messages.Alerting_JobSuccessRuleName, new[] { executionResult.success }, new[] { executionState.idle }, new[] { ruleRunMode.scheduled }, severity.informational, subject, body, createAlert, false);
            return new NotificationRuleTemplate
            {
                AssignConnectors = assignConnectors,
                Rule = rule,
            };
        }

        /// <summary>
        /// Allocates failure event rule.
        /// </summary>
        /// <param name="subject">An optional email subject.</param>
        /// <param name="body">An optional email body.</param>
        /// <param name="createAlert">Flag to create related alert.</param>
        /// <param name="assignConnectors">Flag to allow the default connector assignment.</param>
        private NotificationRuleTemplate AllocateFailureRule(string subject = default, string body = default, bool createAlert = true, bool assignConnectors = false)
        {
            subject ??= Messages.Alerting_JobFailureSubject;
            body ??= Messages.Alerting_JobFailureBody;

            // There is no run-mode filter here, unlike success and warning, so failures notify in
            // every run mode. Critical severity covers both error and fatalError.
            var rule = AllocateRuleImpl("C896A99C-8447-4BF3-A38C-8848DF78BCB7", Messages.Alerting_JobFailureRuleName, new[] { executionResult.failure, executionResult.failure }, new[] { executionState.idle }, null, severity.critical, subject, body, createAlert, false);
            return new NotificationRuleTemplate
            {
                AssignConnectors = assignConnectors,
                Rule = rule,
            };
        }
        
        /// <summary>
        /// Allocates warning event rule.
        /// </summary>
        /// <param name="subject">An optional email subject.</param>
        /// <param name="body">An optional email body.</param>
        /// <param name="createAlert">Flag to create related alert.</param>
        /// <param name="assignConnectors">Flag to allow the default connector assignment.</param>
        private NotificationRuleTemplate AllocateWarningRule(string subject = default, string body = default, bool createAlert = true, bool assignConnectors = false)
        {
            subject ??= Messages.Alerting_JobWarningSubject;
            body ??= Messages.Alerting_JobWarningBody;
            
            var rule = AllocateRuleImpl("53B5E862-C58C-4982-852E-0301BE8D0FF8", Messages.Alerting_JobWarningRuleName, new[] { executionResult.warning }, new[] { executionState.idle }, new[] { ruleRunMode.scheduled }, severity.medium, subject, body, createAlert, false);
            return new NotificationRuleTemplate
            {
                AssignConnectors = assignConnectors,
                Rule = rule
            };
        }

        /// <summary>
        /// Allocates a new rule with the specified rules and message.
        /// </summary>
        /// <param name="templateId">The template identifier.</param>
        /// <param name="name">Tha rule name.</param>
        /// <param name="executionResults">An optional execution result filter.</param>
        /// <param name="executionStates">An optional execution state filter.</param>
        /// <param name="ruleRunModes">An optional rule run mode filter.</param>
        /// <param name="severity">The severity.</param>
        /// <param name="subject">The email subject.</param>
        /// <param name="body">The email body.</param>
        /// <param name="createAlert">Flag to create an alert.</param>
        /// <param name="dismissWithRelatedAlerts">Flag to dismiss alert when a related rule is executed.</param>
        /// <param name="advancedFilter">An optional advanced filter.</param>
        private jobNotificationRule AllocateRuleImpl(string templateId, string name, executionResult[] executionResults, executionState[] executionStates, ruleRunMode[] ruleRunModes, severity severity, string subject, string body, bool createAlert, bool dismissWithRelatedAlerts, string advancedFilter = null)
        {
            var rule = new jobNotificationRule
            {
                templateId = templateId,
                targetType = "cyverex.graph.jobRecord",
                name = name ?? "Notification rule",
                body = body,
                subject = subject,
                severity = severity,
                advancedFilter = advancedFilter,
                createAlert = createAlert,
                dismissAlertWithRelatedRules = dismissWithRelatedAlerts,
                version = 0
            };

            // Null or empty filter arrays leave the rule property unset, which means no filter,
            // rather than an empty filter.
            if (executionResults != null && executionResults.Any())
            {
                rule.executionResults = executionResults;
            }

            if (executionStates != null && executionStates.Any())
            {
                rule.executionStates = executionStates;
            }

            if (ruleRunModes != null && ruleRunModes.Any())
            {
                rule.runModes = ruleRunModes;
            }

            return rule;
        }
    }
}
