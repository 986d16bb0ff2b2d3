/*
 * Wraps a System.Threading CancellationToken handle with calls to poll or throw on cancellation.
 */
using System.Threading;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface ICancellationToken
    {
        CancellationToken Handle { get; }

        void ThrowIfCancellationRequested();

        bool IsCancellationRequested();
    }
}
