/*
 * Pages over an in-memory collection of graph objects by skip and page size, and hands out a next
 * link that encodes both. Construction takes either an explicit skip and top or a skip token in
 * the form "size;skip" taken from an earlier next link. ReadPageAsync builds the current page and
 * sets the inner enumerator, which MoveNextAsync then steps through. No delta link is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.SearchResults
{
    public class AzureSearchEnumerator : GraphEnumerator
    {
        private string nextLink;
        private int skipped;
        private readonly int requestedSkip;
        private readonly int pageSize;
        private IEnumerable<GraphObject> page;
        private readonly IEnumerable<GraphObject> collection;
        private IEnumerator<GraphObject> innerEnumerator;

        public AzureSearchEnumerator(IEnumerable<GraphObject> results, int skip, int top)
        {
            pageSize = top;
            collection = results;
            requestedSkip = skip;
        }

        /// <summary>
        /// The token must split into exactly two parts; otherwise, or where a part does not parse,
        /// that value stays 0. For example, "10;20" reads 10 items after skipping 20, while 0 for
        /// both means the whole collection as one page.
        /// </summary>
        public AzureSearchEnumerator(IEnumerable<GraphObject> results, string skipToken)
        {
            collection = results;

            int size = 0;
            int skip = 0;
            var skipInfo = skipToken.Split(';'); //Package the last collection size with the next skip
            if (skipInfo.Length == 2)
            {
                _ = int.TryParse(skipInfo.First(), out size);
                _ = int.TryParse(skipInfo.Last(), out skip);
            }
            pageSize = size;
            requestedSkip = skip;
        }

        public override GraphObject Current => innerEnumerator?.Current;

        public override bool LastPage => nextLink == null;

        public override string GetNextLink() => nextLink;

        public override string GetDeltaLink() => null;

        /// <summary>
        /// A page is read only when none is loaded yet; the inner enumerator must be set by then,
        /// and MoveNext advances within the current page only.
        /// </summary>
        public async override Task<bool> MoveNextAsync()
        {
            if (innerEnumerator == null)
                await NextPageAsync();

            return innerEnumerator.MoveNext();
        }

        /// <summary>
        /// The first read starts at the requested skip, and each later read starts where the
        /// previous page ended.
        /// </summary>
        protected override Task<IEnumerable<GraphObject>> ReadPageAsync()
        {
            if (innerEnumerator == null)
            {
                InitPage(requestedSkip);
                innerEnumerator = page.GetEnumerator();
            }
            else
            {
                InitPage(skipped);
                innerEnumerator = page.GetEnumerator();
            }

            return Task.FromResult(page);
        }

        public override void Reset()
        {
            innerEnumerator?.Reset();
        }

        /// <summary>
        /// For 25 items, a page size of 10 and a skip of 10, the page holds 10 items, skipped
        /// becomes 20 and a next link is made. With a skip of 20 the page holds 5 items, skipped
        /// becomes 25 and no next link is made. Count enumerates the deferred query again each
        /// time.
        /// </summary>
        private void InitPage(int skip)
        {
            var list = collection;
            if (skip != 0)
                list = list.Skip(skip);
            if (this.pageSize != 0)
                list = list.Take(this.pageSize);
            int size = list.Count();

            skipped = skip + size;
            if (size > 0 && skipped < collection.Count())
                nextLink = $"?{new SkipTokenOption($"{pageSize};{skipped}")}";
            else
                nextLink = null;
            
            // A fresh page must be enumerated anew; ReadPageAsync assigns the enumerator of each
            // page it reads.
            innerEnumerator = null;
            page = list;
        }
    }
}
