/*
 * Runs an async callback over a sequence with at most degree calls in flight, each partition
 * working through its items one at a time.
 */
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class PartitionerExtension
{
    public static async Task<IEnumerable<R>> PartitionAsync<T, R>(this IEnumerable<T> input, int degree,
        Func<T, Task<R>> invoke)
    {
        // A degree below 1 is raised to 1; results are concatenated partition by partition, so
        // their order need not follow the input.
        return (await Task.WhenAll(Partitioner.Create(input).GetPartitions(Math.Max(degree, 1)).AsParallel()
            .Select(async item =>
            {
                using (item)
                {
                    var result = new List<R>();
                    while (item.MoveNext()) result.Add(await invoke(item.Current));
                    return result;
                }
            }))).SelectMany(m => m);
    }

    public static async Task PartitionAsync<T>(this IEnumerable<T> input, int degree, Func<T, Task> invoke)
    {
        await Task.WhenAll(Partitioner.Create(input).GetPartitions(Math.Max(degree, 1)).AsParallel()
            .Select(async item =>
            {
                using (item)
                {
                    while (item.MoveNext()) await invoke(item.Current);
                }
            }));
    }
}
