/*
 * Declares a job workflow that exposes its action configurations, runs actions one at a time and
 * then completes the job.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobWorkflow
    {
        IEnumerable<actionConfig> ActionConfigs { get; }

        Task<ExecutionReport> RunNextAsync();
        Task CompleteAsync();
    }
}
