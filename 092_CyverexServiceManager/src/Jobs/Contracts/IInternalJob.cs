/*
 * Defines a job that reports its identifier and schedule and runs asynchronously under a
 * cancellation token.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IInternalJob
    {
        string GetId();
        schedule GetSchedule();
        /// <summary>
        /// Callers may omit parameters, in which case the argument arrives as null.
        /// </summary>
        Task ExecuteAsync(CancellationToken token, 
            IDictionary<string, object>? parameters = default);
    }
}
