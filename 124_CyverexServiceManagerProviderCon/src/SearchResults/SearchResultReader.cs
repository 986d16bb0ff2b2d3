/*
 * Turns a paged IGraphEnumerator into whole result sets. Each page is drained with MoveNextAsync,
 * and the enumerator then moves to the next page while GetNextLink is non-null. ToListAsync
 * gathers items up to a size cap, and ForEachAsync streams them to a callback that can stop the
 * scan.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults
{
    public sealed class SearchResultReader : ISearchResultReader
    {
        private readonly IGraphEnumerator innerEnumerator;

        public SearchResultReader(IGraphEnumerator innerEnumerator)
        {
            EnsureArg.IsNotNull(innerEnumerator, nameof(innerEnumerator));
            this.innerEnumerator = innerEnumerator;
        }

        public string GetNextLink() { return innerEnumerator.GetNextLink(); }

        /// <summary>
        /// With pages of 100 and a maxResultSize of 250, the first page gives 100 items and the
        /// second 200; the third stops at 250, and the outer loop then ends even if more pages
        /// remain.
        /// </summary>
        public async Task<List<GraphObject>> ToListAsync(int maxResultSize = int.MaxValue)
        {
            List<GraphObject> result = new List<GraphObject>();

            await ReadPageAsync(result, maxResultSize);

            while (innerEnumerator.GetNextLink() != null && result.Count < maxResultSize)
            {
                await innerEnumerator.NextPageAsync();
                await ReadPageAsync(result, maxResultSize);
            }

            return result;
        }

        /// <summary>
        /// Returning false from process ends the walk at once, including any later pages; returning
        /// true keeps reading.
        /// </summary>
        public async Task ForEachAsync(Func<GraphObject, bool> process)
        {
            if (await ReadPageAsync(process))
            {
                while (innerEnumerator.GetNextLink() != null)
                {
                    await innerEnumerator.NextPageAsync();
                    if (!await ReadPageAsync(process))
                    {
                        break;
                    }
                }
            }
        }

        private async Task<bool> ReadPageAsync(Func<GraphObject, bool> process)
        {
            while (await innerEnumerator.MoveNextAsync())
            {
                if (!process(innerEnumerator.Current))
                {
                    return false;
                }
            }
            return true;
        }

        private async Task ReadPageAsync(List<GraphObject> result, int maxResultSize)
        {
            while (await innerEnumerator.MoveNextAsync() && result.Count < maxResultSize)
            {
                result.Add(innerEnumerator.Current);
            }
        }
    }
}
