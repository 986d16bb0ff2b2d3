/*
 * Looks up live action contexts, either one running action by id or every action of a native job
 * id.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobContextService
    {
        IJobActionContext GetRunningAction(string actionId);

        IEnumerable<IJobActionContext> GetJobActions(string nativeJobId);
    }
}
