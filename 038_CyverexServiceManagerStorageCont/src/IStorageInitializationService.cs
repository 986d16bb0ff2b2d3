/*
 * Start and stop hooks for storage initialization, each taking a cancellation token.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IStorageInitializationService
{
    Task OnStartAsync(CancellationToken cancellationToken);
    Task OnStopAsync(CancellationToken cancellationToken);
}
