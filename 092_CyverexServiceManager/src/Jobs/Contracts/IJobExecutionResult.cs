/*
 * Read-only summary of a finished job instance: its ids and name, the continuous and reusable
 * flags, whether any critical action failed, the overall result and the stored record.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobExecutionResult
    {
        string JobInstanceId { get; }

        string JobId { get; }

        string Name { get; }

        bool IsContinuous { get; }

        bool IsReusable { get; }

        bool IsAnyCriticalFailed { get; }

        executionResult ExecutionResult { get; }

        executionRecord JobInstance { get; }
    }
}
