/*
 * Extends IJobWorkflow with a forest recovery plan: the Forest and its name, a standby flag and
 * the workflow items, plus asynchronous verify, recover, consistency check and reset steps.
 * Further queries read item states, removed controllers, krbtgt and trust passwords per domain,
 * roles and a DNS client IP for a job action, and the recovery site.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IRecoveryWorkflow
    : IJobWorkflow
{
    Models.Forest Forest { get; }

    string ForestName { get; }

    bool StandbyForestPlan { get; }

    IEnumerable<IRecoveryWorkflowItem> Items { get; }

    Task<Models.WorkflowVerificationResult> VerifyAsync();

    Task<Models.WorkflowResult> RecoverAsync();

    Task CheckConsistencyAsync();

    Task ResetAsync();

    Task<IRecoveryWorkflowItem> GetCurrentItemAsync(IJobActionContext context);

    Task<IRecoveryWorkflowItem> GetItemByJobRecordAsync(string jobRecordId);

    /// <summary>
    /// domainName defaults to null and methods is a params array, so both filters can be left out;
    /// GetSucceededItemsAsync takes the same filters.
    /// </summary>
    Task<IEnumerable<Models.RecoveryItemState>> GetItemStatesAsync(string domainName = null, params controllerRecoveryMethod[] methods);

    Task<IEnumerable<Models.RecoveryItemState>> GetSucceededItemsAsync(string domainName = null, params controllerRecoveryMethod[] methods);

    Task<IEnumerable<string>> GetRemovedControllersAsync();

    /// <summary>
    /// Takes the job action context, so the chosen IP can depend on the current action.
    /// </summary>
    Task<string> SelectDnsClientIpAsync(IJobActionContext context);

    Task<string> GetKrbtgtPasswordAsync(string domainName);

    Task<IEnumerable<accountPassword>> GetTrustPasswordsAsync(string domainName);

    Task<IEnumerable<string>> GetRolesAsync(IJobActionContext context);

    Task<cloudRecoverySite> GetRecoverySiteAsync();
}
