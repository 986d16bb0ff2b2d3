/*
 * A workflow's execution result and errors; the verification variant adds separate results for
 * settings verification and plan verification.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class WorkflowResult
    {
        public executionResult Execution { get; set; }

        public executionError[] Errors { get; set; }
    }

    public class WorkflowVerificationResult : WorkflowResult
    {
        public executionResult SettingsVerification { get; set; }

        public executionResult PlanVerification { get; set; }
    }
}
