/*
 * Start and stop hooks, each asynchronous and taking a cancellation token that can abort it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobInitializationService
    {
        Task OnStartAsync(CancellationToken cancellationToken);

        Task OnStopAsync(CancellationToken cancellationToken);
    }
}
