/*
 * Resolves a workflow item for a job action by asking each registered IJobWorkflowFactory in turn.
 * It returns the first non-null answer, or null when no factory supplies one.
 */
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.Jobs;

public class JobWorkflowService : IJobWorkflowService
{
    private readonly ILog logger;
    private readonly IJobWorkflowFactory[] factories;

    public JobWorkflowService(ILog logger, IFactory<IJobWorkflowFactory> factory)
    {
        this.logger = logger;
        // The factory list is captured once at construction, so later registrations are not seen.
        // The order returned by GetInstances decides which factory wins.
        factories = factory.GetInstances()?.ToArray();
    }

    public async Task<IJobWorkflowItem> GetActionItemAsync(IJobActionContext context)
    {
        foreach (var factory in factories)
        {
            var item = await factory.GetActionItemAsync(context);
            if (item != null)
                return item;
        }

        return null;
    }

    /// <summary>
    /// Uses the same first-match search as the context overload, but is keyed by a stored action
    /// record.
    /// </summary>
    public async Task<IJobWorkflowItem> GetActionItemAsync(actionRecord actionRecord)
    {
        foreach (var factory in factories)
        {
            var item = await factory.GetActionItemAsync(actionRecord);
            if (item != null)
                return item;
        }

        return null;
    }
}
