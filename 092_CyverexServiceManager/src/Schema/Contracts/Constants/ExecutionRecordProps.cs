/*
 * Property-name strings for execution records. They cover results, errors and stats text, and
 * start, stop and duration timing. They cover state, run mode and idle runs, and the path, depth,
 * parent id and child item fields that link records. They also cover the source rule fields,
 * messages and performance counters.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class ExecutionRecordProps
    {
        public const string ActionResults = "actionResults";

        public const string Duration = "duration";

        public const string ExecutionCount = "executionCount";

        public const string Errors = "errors";

        public const string StatsText = "statsText";

        public const string ExecutionResult = "executionResult";

        public const string ExecutionState = "executionState";

        public const string ExecutionPath = "executionPath";

        public const string FullExecutionPath = "fullExecutionPath";

        public const string ParentId = "parentId";

        public const string ExecutionDepth = "executionDepth";

        public const string StartedDateTime = "startedDateTime";

        /// <summary>
        /// Named stopped rather than completed, unlike the rule property lastCompletionDateTime.
        /// </summary>
        public const string StoppedDateTime = "stoppedDateTime";

        public const string SourceRuleObjectType = "sourceRuleObjectType";

        public const string SourceRuleId = "sourceRuleId";

        public const string SourceRule = "sourceRule";

        public const string Messages = "messages";

        public const string FailureMessages = "failureMessages";

        public const string ChildItems = "childItems";

        public const string IdleRun = "idleRun";

        public const string RunMode = "runMode";

        public const string PerformanceCounters = "performanceCounters";

        public const string TransitiveChildItems = "transitiveChildItems";
    }
}
