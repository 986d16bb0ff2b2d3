/*
 * Lets a type run startup work before stopping is signalled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    public interface IInitializationTask
    {
        /// <summary>
        /// The default body completes at once.
        /// </summary>
        Task InitializeAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }
}
