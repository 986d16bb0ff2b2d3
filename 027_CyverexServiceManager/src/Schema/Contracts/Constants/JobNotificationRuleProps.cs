/*
 * Holds property names on a job notification rule for execution results, states and run modes.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class JobNotificationRuleProps
    {
        public const string ExecutionResults = "executionResults";
        public const string ExecutionStates = "executionStates";
        public const string RunModes = "runModes";
    }
}
