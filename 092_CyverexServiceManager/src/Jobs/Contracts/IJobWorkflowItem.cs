/*
 * A workflow item identified by id, with the graph object it targets.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobWorkflowItem
    {
        string Id { get; }

        GraphObject TargetObject { get; }
    }
}
