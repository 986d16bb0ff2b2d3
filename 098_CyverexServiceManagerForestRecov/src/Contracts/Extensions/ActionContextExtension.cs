/*
 * Extension methods on a job action context that turn its verification messages into an execution
 * result and apply that result to action results. GetVerifyExecutionResult does the ranking, and
 * the two result methods build on it. IsActionVerified looks at the job's completed actions
 * instead.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Linq;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions
{
    public static class ActionContextExtension
    {
        #region " Methods "

        public static actionResult CreateCommonVerificationResult(this IJobActionContext agenActionContext)
        {
            return agenActionContext.AllocateResult<commonActionResult>(agenActionContext.GetVerifyExecutionResult());
        }

        /// <summary>
        /// Errors outrank warnings: one warning plus one error gives failure, warnings alone give
        /// warning, and no messages or messages of other severities give success.
        /// </summary>
        public static executionResult GetVerifyExecutionResult(this IJobActionContext actionContext)
        {
            var result = executionResult.success;
            if (actionContext.VerificationMessages.Any())
            {
                if (actionContext.VerificationMessages.Any(a => a.severity == ServiceManager.Schema.Contracts.severity.error))
                {
                    result = executionResult.failure;
                }
                else if (actionContext.VerificationMessages.Any(a => a.severity == ServiceManager.Schema.Contracts.severity.warning))
                {
                    result = executionResult.warning;
                }
            }
            return result;
        }

        public static actionResult UpdateVerifyExecutionResult(this IJobActionContext actionContext, actionResult actionResult)
        {
            // A failed or cancelled result is returned as is, so verification messages can never
            // raise it to success or warning.
            if (actionResult.executionResult == executionResult.failure || actionResult.executionResult == executionResult.cancelled)
            {
                return actionResult;
            }
            actionResult.executionResult = GetVerifyExecutionResult(actionContext);
            return actionResult;
        }

        public static bool IsActionVerified<T>(this IJobActionContext context) where T : actionConfig
        {
            if (!context.Verification)
            {
                return false;
            }
            // In verification mode, true when a completed action has a result other than none and
            // GetConfig<T> returns non-null for it.
            return context.JobContext.CompletedActions.Where(a => a.ExecutionResult != executionResult.none && a.GetConfig<T>() != null).Any();
        }
        #endregion
    }
}
