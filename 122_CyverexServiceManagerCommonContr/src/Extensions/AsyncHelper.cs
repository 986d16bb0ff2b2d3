using System.Collections.Concurrent;
using Microsoft.VisualStudio.Threading;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class AsyncHelper
{
    /// <summary>
    ///     Executes an asynchronous function synchronously
    /// </summary>
    public static void Run(Func<Task> asyncMethod)
    {
        // A fresh context per call has no main thread, so Run blocks the caller until the delegate
        // finishes instead of deadlocking on a captured context.
        using (var ctx = new JoinableTaskContext())
        {
            var jtf = new JoinableTaskFactory(ctx);
            jtf.Run(asyncMethod);
        }
    }

    /// <summary>
    ///     Executes an asynchronous function synchronously
    /// </summary>
    public static T Run<T>(Func<Task<T>> asyncMethod)
    {
        using (var ctx = new JoinableTaskContext())
        {
            var jtf = new JoinableTaskFactory(ctx);
            return jtf.Run(asyncMethod);
        }
    }

    public static async Task<IEnumerable<TResult>> ParallelSelectAsync<TItem, TResult>(
        this IEnumerable<TItem> input, Func<TItem, Task<TResult>> func)
    {
        // ToList starts every task at once, with no limit on concurrency; the results keep the
        // input order.
        var tasks = input.Select(func).ToList();
        // If any task faults, WhenAll rethrows here and no results are returned.
        await Task.WhenAll(tasks);
        var result = new List<TResult>();
        foreach (var task in tasks)
            result.Add(await task);
        return result;
    }

    public static ValueTask<List<TSource>> ToListAsync<TSource>(
        this IAsyncEnumerable<TSource> source,
        CancellationToken cancellationToken = default)
    {
        // The null check is outside the async core so the exception is thrown eagerly, not when
        // the result is awaited.
        if (source == null) throw new ArgumentNullException(nameof(source));

        static async ValueTask<List<TSource>> Core(IAsyncEnumerable<TSource> source,
            CancellationToken cancellationToken)
        {
            var list = new List<TSource>();
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                list.Add(item);
            return list;
        }

        return Core(source, cancellationToken);
    }

    public static async Task WaitForOperationAsync(Func<Task<bool>> action, TimeSpan timeout, TimeSpan delay,
        CancellationToken cancellationToken = default)
    {
        await WaitForOperationAsync(async () =>
        {
            var result = await action();
            // The null data is ignored; only the success flag matters to the generic overload.
            return (result, (object)null)!;
        }, timeout, delay, cancellationToken);
    }

    /// <summary>
    ///     Provide a repeat action that continues until a timeout is reached
    /// </summary>
    /// <param name="action">The action to repeat</param>
    /// <param name="timeout">Overall timeout for the operation, will end the operation with an exception</param>
    /// <param name="delay">Delay between repetitions</param>
    /// <param name="cancellationToken">Cancels the operation, will not result in an exception if complete</param>
    public static async Task<T> WaitForOperationAsync<T>(Func<Task<(bool succeeded, T? data)>> action,
        TimeSpan timeout, TimeSpan delay,
        CancellationToken cancellationToken = default)
    {
        // The timeout is checked only between attempts, so a slow action can run past it.
        // cancellationToken only interrupts the delay and then throws TaskCanceledException.
        using var timeoutToken = new CancellationTokenSource(timeout);
        while (!timeoutToken.IsCancellationRequested)
        {
            // The action runs at least once even with a zero timeout.
            var (succeeded, data) = await action();
            if (succeeded)
                return data;
            await Task.Delay(delay, cancellationToken);
        }

        throw new TimeoutException();
    }

}
