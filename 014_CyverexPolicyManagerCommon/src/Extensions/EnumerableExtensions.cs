/*
 * Splits a sequence into consecutive lists of at most batchSize items, building every batch before
 * returning.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.Common.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<IEnumerable<T>> EnumerateBatch<T>(this IEnumerable<T> src, int batchSize)
        {
            var batches = new List<List<T>>();
            var srcCount = src.Count();
            // Rounding up gives a remainder its own batch; for example 10 items with batchSize 4
            // give 3 batches of 4, 4 and 2.
            var numOfBatches = (int)System.Math.Ceiling(srcCount / (double)batchSize);
            for (int i = 0; i < numOfBatches; ++i)
            {
                var skipCount = i * batchSize;
                var takeCount = skipCount + batchSize > srcCount ? srcCount - skipCount : batchSize;
                var batch = src.Skip(skipCount).Take(takeCount).ToList();
                batches.Add(batch);
            }

            return batches;
        }
    }
}
