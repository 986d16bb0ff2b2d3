/*
 * The same two lookups as IJobWorkflowFactory: the workflow item for an action, from its live
 * context or its stored record.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobWorkflowService
    {
        Task<IJobWorkflowItem> GetActionItemAsync(IJobActionContext context);

        Task<IJobWorkflowItem> GetActionItemAsync(actionRecord actionRecord);
    }
}
