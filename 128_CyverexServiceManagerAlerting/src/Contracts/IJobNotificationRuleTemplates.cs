/*
 * Declares how notification rule templates are obtained for a job and how a jobNotificationRule is
 * allocated from filter arrays and message settings.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IJobNotificationRuleTemplates
    {
        Task<IEnumerable<NotificationRuleTemplate>> GetRuleTemplateAsync(job job);

        /// <summary>
        /// AllocateRule is synchronous, unlike the template lookup; advancedFilter is its only
        /// optional parameter and defaults to null.
        /// </summary>
        jobNotificationRule AllocateRule(
            string jobId,
            executionResult[] executionResults,
            executionState[] executionStates,
            ruleRunMode[] ruleRunModes,
            severity severity,
            string subject,
            string body,
            bool createAlert,
            bool dismissWithRelatedAlerts,
            string advancedFilter = null);
    }
}
