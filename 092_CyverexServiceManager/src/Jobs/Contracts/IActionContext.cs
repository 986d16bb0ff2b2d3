/*
 * Gives a running action its identity, runtime and public variables, the owning job context, typed
 * configuration, a data receiver, cancellation, messages, and asynchronous progress and statistics
 * reporting.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IActionContext
    {
        string ActionId { get; }
        string Name { get; }

        IVariables RuntimeVariables { get; }

        IVariables PublicVariables { get; }

        IJobContext JobContext { get; }

        /// <summary>
        /// The constraint limits T to actionConfig or a type derived from it.
        /// </summary>
        T GetConfig<T>() where T : actionConfig;

        IActionDataReceiver DataReceiver { get; }

        CancellationToken CancellationToken { get; }
        bool IsCancellationRequested { get; }
        void ThrowIfCancellationRequested();

        IActionMessages Messages { get; }

        Task SetProgressAsync(int processed, int total);

        Task ReportStatsAsync(statsCounter[] statsCounters);
    }
}
