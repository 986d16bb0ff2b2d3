/*
 * Logs job start and stop. The stop call also takes the job result and an optional fatal
 * exception.
 */
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobMessages
    {
        Task LogJobStartAsync(IJobContext jobContext);

        Task LogJobStopAsync(IJobContext jobContext, IJobExecutionResult jobResult, Exception fatalError = null);
    }
}
