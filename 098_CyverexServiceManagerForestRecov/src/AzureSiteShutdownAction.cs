/*
 * Shuts down a deployed Azure recovery site as a job action. The site id comes from the config, or
 * else from the azureDeploymentActionResult of an earlier action in the same job. With no id, the
 * action returns success without calling the service, passing an extra true to AllocateResult.
 * Otherwise it asks the deployment service to shut the site down and reports success.
 */
using Cyverex.ServiceManager.Cloud.Azure;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public sealed class AzureSiteShutdownAction : JobActionBase<recoverySiteShutdownActionConfig>
    {
        private readonly IAzureDeploymentService deploymentService;

        public AzureSiteShutdownAction(IAzureDeploymentService deploymentService, ILog logger)
           : base(logger)
        {
            this.deploymentService = deploymentService;
        }
        protected override async Task<actionResult> SafeExecuteAsync(recoverySiteShutdownActionConfig actionCfg, IJobActionContext context)
        {
            var siteId = actionCfg.site?.id ?? context.JobContext.GetActionResult<azureDeploymentActionResult>()?.site?.id;

            if (string.IsNullOrEmpty(siteId))
            {
                return context.AllocateResult<commonActionResult>(executionResult.success, true);
            }

            await deploymentService.ShutdownAzureSiteAsync(siteId, true, context.CancellationToken, context.Messages);

            return context.AllocateResult<commonActionResult>(executionResult.success);
        }
    }
}
