/*
 * Resolves the workflow item for an action, given either its live context or its stored action
 * record.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobWorkflowFactory
    {
        Task<IJobWorkflowItem> GetActionItemAsync(IJobActionContext context);

        Task<IJobWorkflowItem> GetActionItemAsync(actionRecord actionRecord);
    }
}
