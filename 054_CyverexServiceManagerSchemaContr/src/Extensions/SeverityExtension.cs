using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions
{
    public static class SeverityExtension
    {
        /// <summary>
        /// Error maps to failure, warning to warning, and every other severity to success.
        /// </summary>
        public static executionResult ToExecutionResult(this severity severity)
        {
            if (severity == severity.error)
            {
                return executionResult.failure;
            }
            if (severity == severity.warning)
            {
                return executionResult.warning;
            }
            return executionResult.success;
        }

        public static IEnumerable<severity> GetMessageSeverities()
        {
            // Depends on the enum order: every value at or below error is included; the risk
            // levels sit above it.
            return Enum.GetValues<severity>().Where(a => a <= severity.error).ToHashSet();
        }
    }
}
