/*
 * Reads one page of search results from the repository and turns the paging state into a
 * skip-token next link. The constructor builds query options either from a decoded skip token or
 * from the request's own options. ReadPageAsync fetches a page, advances Skip by its size and
 * flags a short page as the last. MoveNextAsync walks that page item by item, GetNextLink encodes
 * the advanced options, and Reset restores the starting Skip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Storage.Extensions;

namespace Cyverex.ServiceManager.Storage
{
    internal class StorageEnumerator : GraphEnumerator
    {
        readonly UntypedRepository repository;
        readonly IQueryOptions queryOptions;
        readonly SearchRequest request;
        private int pageSize;
        private List<GraphObject>? page;
        readonly int originalSkip;
        /// <summary>
        /// Idle means no page has been read yet; Read (-1) means a page is loaded and the next
        /// MoveNextAsync returns its item 0.
        /// </summary>
        private int entityIndex = PageState.Idle;

        private class PageState
        {
            internal const int Idle = -2;
            internal const int Read = -1;
        }

        internal StorageEnumerator(UntypedRepository repository, SearchRequest request, IQueryFactory queryFactory, int defaultPageSize)
        {
            this.repository = repository;
            this.request = request; 
            // A skip token carries a whole encoded query string, so options are rebuilt from it
            // instead of the request's options; a nonzero Top from the request still overrides the
            // decoded one.
            if (!string.IsNullOrEmpty(request.QueryOptions?.SkipToken))
            {
                var value = request.QueryOptions.SkipToken.DecodeSkipToken();
                queryOptions = queryFactory.CreateOptions(request.Path.ToString(true) + "?" + value, options: (IEnumerable<QueryOption>)null);
                if (request.QueryOptions.Top != 0)
                    queryOptions.Top = request.QueryOptions.Top;
            }
            else
            {
                queryOptions = queryFactory.CreateOptions(request.Path.ToString(true), request.QueryOptions?.Build());
            }
            // Top of 0 means no explicit size, so the default decides whether a short page is the
            // last one.
            pageSize = queryOptions.Top == 0 ? defaultPageSize : queryOptions.Top;
            // Kept so Reset can rewind Skip, which ReadPageAsync advances.
            originalSkip = queryOptions.Skip;
        }

        public override string? GetNextLink() 
        {
            // No link is produced after a short page or before any page has been read.
            if (LastPage)
                return null;

            if (page == null)
                return null;

            var options = queryOptions.Build().ToList();
            // Skip already includes this page's count from ReadPageAsync; page.Count is added only
            // when the built options hold no skip option.
            if (options.OfType<SkipOption>().FirstOrDefault() == null)
                options.Add(new SkipOption(page.Count));
            
            // The old token is dropped so the new token does not nest it.
            var skipToken = options.OfType<SkipTokenOption>().FirstOrDefault();
            if (skipToken != null)
                options.Remove(skipToken);

            var value = string.Join("&", options.Select(item => item.ToString()));
            return "?" + new SkipTokenOption(value.EncodeSkipToken());
        }

        public override string? GetDeltaLink() 
        {
            return null;
        }

        public override async Task<bool> MoveNextAsync() 
        {
            // Only the Idle state triggers a fetch, so one enumeration covers a single page.
            if (this.entityIndex == PageState.Idle)
                await NextPageAsync();

            if ((this.entityIndex == PageState.Idle) || (this.entityIndex + 1 >= this.page?.Count))
                return false;
            
            this.Current = page![++this.entityIndex];
            return true;
        }

        protected override async Task<IEnumerable<GraphObject>> ReadPageAsync()
        {
            page = await repository.DirectSearchAsync(request, queryOptions);
            queryOptions.Skip += page.Count;
            this.entityIndex = PageState.Read;
            // With a page size of 50, a page of 50 leaves LastPage false and moves Skip from 0 to
            // 50; a page of 30 marks the last page.
            LastPage = pageSize > page.Count;
            return page;
        }


        public override void Reset() 
        {     
            page = null;
            this.LastPage = false;
            this.Current = null;          
            this.entityIndex = PageState.Idle;
            this.queryOptions.Skip = originalSkip;
        }
    }
}
