/*
 * Declares the service that creates notification rules for jobs, either from individual settings
 * or from a prebuilt rule, plus a default set for a given job.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IJobNotificationRuleService
    {
        /// <summary>
        /// Result, state and run mode are nullable, so any of them may be left unset. The
        /// connectors are passed as soft links.
        /// </summary>
        Task<jobNotificationRule> CreateRuleAsync(string jobId, executionResult? executionResult, executionState? executionState, ruleRunMode? ruleRunMode, severity severity, string subject, string body, bool createAlert, IEnumerable<softLink> connectors);

        Task<jobNotificationRule> CreateRuleAsync(string jobId, jobNotificationRule rule, IEnumerable<softLink> connectors);

        /// <summary>
        /// Takes the whole job rather than a job id.
        /// </summary>
        Task CreateDefaultRulesAsync(job job);
    }
}
