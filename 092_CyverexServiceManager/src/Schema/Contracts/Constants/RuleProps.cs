/*
 * Property-name strings on rule objects. They cover actions, version, template id, priority,
 * schedule and next run, and the concurrency, deletion and idle-history flags. They also cover
 * last-run fields such as times, result, stats, errors and last instance.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class RuleProps
    {
        public const string Actions = "actions";

        public const string Version = "version";

        public const string LastRunDateTime = "lastRunDateTime";

        public const string LastCompletionDateTime = "lastCompletionDateTime";

        public const string LastExecutionResult = "lastExecutionResult";

        /// <summary>
        /// The constant says StatsText, but the stored name is lastRunStats, with no text suffix.
        /// </summary>
        public const string LastRunStatsText = "lastRunStats";

        public const string CurrentActionMessage = "currentActionMessage";

        public const string LastRunErrors = "lastRunErrors";

        public const string DeleteOnCompletion = "deleteOnCompletion";

        public const string TrackIdleRunHistory = "trackIdleRunHistory";

        public const string ConcurrentRunsAllowed = "concurrentRunsAllowed";

        public const string LastInstanceId = "lastInstanceId";

        public const string LastInstance = "lastInstance";

        public const string ExecutionState = "executionState";

        public const string TemplateId = "templateId";

        public const string Priority = "priority";

        /// <summary>
        /// ExecutionStats and ExecutionStatsSummary are two separate properties.
        /// </summary>
        public const string ExecutionStats = "executionStats";

        public const string ExecutionStatsSummary = "executionStatsSummary";

        public const string NextRunDateTime = "nextRunDateTime";

        public const string Schedule = "schedule";
    }
}
