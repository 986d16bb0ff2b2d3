/*
 * Variant of GetBackupInfo, registered under its own AgentOp, that reads the database only when
 * the workflow context is missing the site name or DNS domain name. Otherwise it keeps the values
 * already in the context.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class GetBackupInfoIFM : GetBackupInfo
    {
        #region AgentAction Members

        public override AgentOp AgentOp => AgentOp.GetBackupInfoIFM;

        public override async Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            var ctx = (parameters as WorkflowContext)!;

            //reload from IFM if any value is empty
            if (String.IsNullOrEmpty(ctx?.SiteName) || String.IsNullOrEmpty(ctx?.DnsDomainName))
            {
                // Runs the full database read, which refills the context and returns a
                // BackupInfoResult.
                return await base.InvokeAsync(parameters, context);
            }

            // When both values are already present, a plain success is returned with no backup
            // info.
            return ActionResult.GenericSuccess;
        }

        #endregion AgentAction Members

        public GetBackupInfoIFM(ILog log) : base(log)
        {
        }
    }
}
