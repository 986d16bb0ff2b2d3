/*
 * Runs a discovery action from a job context and its config, and reports the general actionResult
 * type.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IDiscoveryService
{
    Task<actionResult> ExecuteActionAsync(IJobActionContext context, discoveryActionConfig config);
}
