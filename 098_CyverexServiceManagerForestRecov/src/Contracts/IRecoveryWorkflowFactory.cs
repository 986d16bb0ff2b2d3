/*
 * Extends IJobWorkflowFactory to produce IRecoveryWorkflow instances by id, list their item
 * states, complete a workflow and resolve the item for a job action.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IRecoveryWorkflowFactory : IJobWorkflowFactory
{
    Task<IRecoveryWorkflow> GetAsync(string workflowId);

    Task<IEnumerable<RecoveryItemState>> GetWorkflowItemsAsync(string workflowId);

    /// <summary>
    /// The new modifier hides an inherited CreateAsync with the same parameters, here typed to
    /// return IRecoveryWorkflow.
    /// </summary>
    new Task<IRecoveryWorkflow> CreateAsync(IJobActionContext context, string workflowId);

    Task CompleteAsync(string workflowId);

    Task<IRecoveryWorkflowItem> GetItemAsync(IJobActionContext context);
}
