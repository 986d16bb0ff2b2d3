/*
 * Declares one retention operation that runs inside a job action, given its context and
 * agentActionConfig, and returns an actionResult.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface ILocalStorageRetentionService
{
    Task<actionResult> PerformRetentionAsync(IJobActionContext context, agentActionConfig actionConfig);
}
