/*
 * Describes the per-action view of a running job. It extends IActionContext with the owning
 * IJobContext, the stored action record, the action's config and its current result. An action
 * reads typed config through GetConfig. It sends progress, statistics, verification findings and
 * mode messages back through the async report calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobActionContext : IActionContext
    {
        IJobContext JobContext { get; }

        actionRecord ActionRecord { get; }

        actionConfig ActionConfig { get; }

        executionResult ExecutionResult { get; }

        bool Verification { get; }

        IEnumerable<executionMessage> VerificationMessages { get; }

        T GetConfig<T>() where T : actionConfig;

        IActionDataReceiver DataReceiver { get; }

        Task SetProgressAsync(int processed, int total);

        Task ReportStatsAsync(statsCounter[] statsCounters);

        Task<executionMessage> ReportVerificationtAsync(string message, severity severity, GraphObject target);

        Task ReportModeMessageAsync(severity severity, GraphObject target, string message, params object[] args);

        /// <summary>
        /// With no arguments the new result is marked success, is not an idle run, does not stop
        /// execution and has a null errors array.
        /// </summary>
        T AllocateResult<T>(executionResult executionResult = executionResult.success, bool idleRun = false, bool stopExecution = false, executionError[] errors = null) where T : actionResult, new();
    }
}
