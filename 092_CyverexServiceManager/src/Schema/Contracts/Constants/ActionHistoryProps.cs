/*
 * Property-name strings for action history entries, in camelCase; for example, ActionResult maps
 * to "actionResult".
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class ActionHistoryProps
    {
        public const string ActionResult = "actionResult";

        public const string ProducedChanges = "producedChanges";

        public const string PreservedPerformanceCounters = "preservedPerformanceCounters";

        public const string ExecutionOrder = "executionOrder";
    }
}
