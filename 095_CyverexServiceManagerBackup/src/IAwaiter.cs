/*
 * Declares waits for a graph object, each bounded by a timeout with an optional delay and
 * cancellation token. Three overloads take an object path. The first takes a caller-supplied
 * retriever function instead, so any async source of a GraphObject can be awaited.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IAwaiter
    {
        Task<GraphObject> WaitForObjectAsync(Func<Task<GraphObject>> retriever, TimeSpan timeout, TimeSpan? delay = null, CancellationToken token = default);

        Task<GraphObject> WaitForObjectAsync(string objectPath, TimeSpan timeout, TimeSpan? delay = null, CancellationToken token = default);

        Task<GraphObject> WaitForObjectThrowAsync(string objectPath, TimeSpan timeout, TimeSpan? delay = null, CancellationToken cancellationToken = default);

        Task<GraphObject> EnsureAvailableAsync(string objectPath, TimeSpan timeout, TimeSpan? delay = null, CancellationToken token = default);
    }
}
