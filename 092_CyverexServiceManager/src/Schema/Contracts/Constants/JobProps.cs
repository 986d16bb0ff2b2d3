/*
 * Property-name strings on job objects. MasterRuleId holds "masterJobId", so the constant name and
 * the stored name differ.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class JobProps
    {
        public const string ExecutionHistory = "executionHistory";

        public const string LastCompletedInstance = "lastCompletedInstance";

        public const string RunningInstance = "runningInstance";

        public const string Configured = "configured";

        public const string TargetName = "targetName";

        public const string MasterRuleId = "masterJobId";

        public const string NotificationRules = "notificationRules";
    }
}
