/*
 * Looks up live job action contexts. It resolves a single action id through the execution context
 * service, and it maps a native job id to that job's action contexts. For the job lookup, it reads
 * the action ids stored for the job and returns the action list of the first one that is still
 * running.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Jobs
{
    public class JobContextService : IJobContextService
    {
        private readonly ILog logger;
        private readonly IExecutionContextService executionContextService;
        private readonly IJobDataService jobDataService;

        public JobContextService(ILog logger,
            IJobDataService jobDataService,
            IExecutionContextService executionContextService)
        {
            this.logger = logger;
            this.jobDataService = jobDataService;
            this.executionContextService = executionContextService;
        }

        public IJobActionContext GetRunningAction(string actionId)
        {
            var context = this.executionContextService.GetById(actionId);
            // The safe cast gives null when no context is registered for the id or when its
            // ActionContext is not an IJobActionContext.
            return context?.ActionContext as IJobActionContext;
        }

        public IEnumerable<IJobActionContext> GetJobActions(string nativeJobId)
        {
            var actions = this.jobDataService.GetJobData<IEnumerable<string>>(nativeJobId, JobDataKey.JobActions);

            if (actions?.Any() ?? false)
            {
                // Stored ids whose action is no longer running, or whose job has no actions, are
                // skipped. The first non-empty action list wins.
                foreach (var actionId in actions)
                {
                    var runningAction = GetRunningAction(actionId);
                    var jobActions = runningAction?.JobContext?.Actions;
                    if (jobActions?.Any() ?? false)
                    {
                        return jobActions;
                    }
                }
            }

            // Returns null, not an empty sequence, when no actions were stored or none resolved,
            // so callers must check for null.
            return null;
        }
    }
}
