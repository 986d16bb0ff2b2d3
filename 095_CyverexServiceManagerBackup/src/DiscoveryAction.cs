/*
 * Runs a discovery step: reads the action's discoveryActionConfig and requires it to be present.
 * It then hands the job context and that config to the discovery service, and the service's result
 * becomes the action result.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class DiscoveryAction : IJobAction
    {
        private readonly IDiscoveryService discoveryService;

        public DiscoveryAction(IDiscoveryService discoveryService)
        {
            this.discoveryService = discoveryService;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            discoveryActionConfig config = context.GetConfig<discoveryActionConfig>();
            EnsureArg.IsNotNull(config);
            return await discoveryService.ExecuteActionAsync(context, config);
        }
    }
}
