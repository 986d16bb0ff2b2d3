using Microsoft.VisualStudio.Threading;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class AsyncHelper
{
    /// <summary>
    /// Blocks the calling thread until the async method finishes; a fresh context per call keeps
    /// each run separate.
    /// </summary>
    public static void Run(Func<Task> asyncMethod)
    {
        using var context = new JoinableTaskContext();
        var factory = new JoinableTaskFactory(context);
        factory.Run(asyncMethod);
    }

    public static T Run<T>(Func<Task<T>> asyncMethod)
    {
        using var context = new JoinableTaskContext();
        var factory = new JoinableTaskFactory(context);
        return factory.Run(asyncMethod);
    }

    /// <summary>
    /// 并行执行
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    /// <typeparam name="TResult"></typeparam>
    /// <param name="input"></param>
    /// <param name="func"></param>
    /// <returns></returns>
    public static async Task<IEnumerable<TResult>> ParallelSelectAsync<TItem, TResult>(
        this IEnumerable<TItem> input,
        Func<TItem, Task<TResult>> func)
    {
        // ToList starts every task at once, so all items run concurrently with no limit on how
        // many.
        var tasks = input.Select(func).ToList();
        // A failed task makes WhenAll throw here, so no partial result is returned.
        await Task.WhenAll(tasks);
        var result = new List<TResult>();
        // The tasks are already complete, so these awaits only collect results in input order.
        foreach (var task in tasks) result.Add(await task);

        return result;
    }

    /// <summary>
    /// Creates a <see cref="List{T}"/> from an <see cref="IAsyncEnumerable{T}"/> by enumerating it asynchronously.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <param name="source">An <see cref="IAsyncEnumerable{T}"/> to create a list from.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> to use to cancel the enumeration if disposing the list early.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a <see cref="List{T}"/> that contains elements from the input sequence.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="source" /> is null.</exception>
    public static ValueTask<List<TSource>> ToListAsync<TSource>(this IAsyncEnumerable<TSource?> source,
        CancellationToken cancellationToken = default)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        return Core(source, cancellationToken);

        // The null check sits outside the async body so a null source throws at call time, not
        // when the task is awaited.
        static async ValueTask<List<TSource>> Core(IAsyncEnumerable<TSource?> source, CancellationToken cancellationToken)
        {
            var list = new List<TSource>();

            await using (var enumerator = source.WithCancellation(cancellationToken).ConfigureAwait(false)
                             .GetAsyncEnumerator())
            {
                while (await enumerator.MoveNextAsync()) list.Add(enumerator.Current);
            }

            return list;
        }
    }

    /// <summary>
    /// 等待异步操作，直到异步操作返回成功，或者超时
    /// </summary>
    /// <param name="action">异步操作</param>
    /// <param name="timeout">总超时，当操作一直返回结果是false，直到总超时</param>
    /// <param name="cancellationToken">取消信号</param>
    /// <returns></returns>
    public static async Task WaitForOperationAsync(Func<Task<bool>> action, TimeSpan timeout, TimeSpan delay, CancellationToken cancellationToken = default)
    {
         // Wraps the bool action into the generic form with a null result so both overloads share
         // one loop.
         await WaitForOperationAsync(async () =>
        {
            var result = await action();
            return (result, (object)null);
        }, timeout, delay, cancellationToken);
    }

    /// <summary>
    /// 等待异步操作，直到异步操作返回成功，或者超时
    /// </summary>
    /// <param name="action">异步操作</param>
    /// <param name="timeout">总超时，当操作一直返回结果是false，直到总超时</param>
    /// <param name="cancellationToken">取消信号</param>
    /// <returns></returns>
    public static async Task<T> WaitForOperationAsync<T>(Func<Task<(bool Success, T Result)>> action, TimeSpan timeout, TimeSpan delay, CancellationToken cancellationToken = default)
    {

        // The timeout is checked only between attempts, so a slow action can run past it; the
        // delay honours only the caller's token.
        using var timeoutToken = new CancellationTokenSource(timeout);
        while (!timeoutToken.IsCancellationRequested)
        {
            var result = await action();
            if (result.Success)
            {
                return result.Result;
            }

            // Caller cancellation surfaces as a cancellation exception from this delay, not as
            // TimeoutException.
            await Task.Delay(delay, cancellationToken);
        }

        // Reached only when every attempt within the timeout returned false.
        throw new TimeoutException();
    }
}
