/*
 * Extension methods that run an async delegate over a sequence with bounded concurrency.
 * Partitioner.Create splits the input into degree partitions, at least one, and a local function
 * drains each partition by awaiting one item at a time, so at most degree calls are in flight.
 * Task.WhenAll waits for every partition, and the generic form then flattens the per-partition
 * lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions
{
    public static class PartitionerExtension
    {
        public static async Task<IEnumerable<R>> PartitionAsync<T, R>(this IEnumerable<T> input, int degree, Func<T, Task<R>> invoke)
        {
            // Results are grouped by partition, and partitions take items dynamically, so output
            // order need not match input order; a degree of 0 or less is raised to 1.
            var result = (await Task.WhenAll(Partitioner.Create(input)
                .GetPartitions(Math.Max(degree, 1))
                .AsParallel()
                .Select(item => LoadThread(item))))
                .SelectMany(aj => aj);
            return result;

            async Task<IEnumerable<R>> LoadThread(IEnumerator<T> partition)
            {
                using (partition)
                {
                    var result = new List<R>();
                    while (partition.MoveNext())
                        result.Add(await invoke(partition.Current));
                    return result;
                }
            }
        }

        public static async Task PartitionAsync<T>(this IEnumerable<T> input, int degree, Func<T, Task> invoke)
        {
            await Task.WhenAll(Partitioner.Create(input)
                .GetPartitions(Math.Max(degree, 1))
                .AsParallel()
                .Select(item => LoadThread(item)));

            async Task LoadThread(IEnumerator<T> partition)
            {
                using (partition)
                {
                    while (partition.MoveNext())
                        await invoke(partition.Current);
                }
            }
        }
    }
}
