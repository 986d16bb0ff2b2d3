/*
 * Declares a disposable execution context identified by name and id, with a creation time,
 * external and deallocated flags, and cancellation state built from added tokens.
 */
using System;
using System.Threading;

namespace Cyverex.ServiceManager.Common.Contracts
{
    public interface IExecutionContext : IDisposable
    {
        DateTime Created { get; }

        string Name { get; }
        string Id { get; }
        bool IsExternal { get; }
        bool IsDeallocated { get; }

        CancellationToken CancellationToken { get; }
        void AddToken(CancellationToken cancellationToken);
        void ThrowIfCancelled();
        int CanceledTokenNumber { get; }
        int TokenCount { get; }
    }
}
