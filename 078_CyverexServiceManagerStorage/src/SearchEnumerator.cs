/*
 * Pages through repository search results for a request, handing out one GraphObject at a time.
 * The constructor builds query options, either from a decoded skip token or from the request's own
 * options, and fixes the page size from Top or a default. NextPageAsync fetches a page, advances
 * Skip past it, flags the last page when the page comes back short, and awaits each registered
 * page handler in turn. MoveNextAsync fetches a page only on its first call and then walks that
 * page. GetNextLink packs the current options into a skip token so a later request can resume, and
 * Reset rewinds to the starting Skip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Extensions;
namespace Cyverex.ServiceManager.Storage
{
    internal class SearchEnumerator : IGraphEnumerator
    {
        /// <summary>
        /// A value to indicate the current state of the enumerator.
        /// </summary>
        private class PageState
        {
            /// <summary>
            /// The enumerator is idle and awaiting first page read.
            /// </summary>
            internal const int Idle = -2;

            /// <summary>
            /// The current page has been read.
            /// </summary>
            internal const int Read = -1;
        }

        private int pageSize;
        private List<GraphObject> page;
        private readonly IQueryOptions queryOptions;
        private readonly UntypedRepository repository;
        private readonly SearchRequest request;
        private readonly int originalSkip;
        /// <summary>
        /// Starts at Idle (-2); after a page read it becomes Read (-1), so the first pre-increment
        /// in MoveNextAsync lands on index 0.
        /// </summary>
        private int entityIndex = PageState.Idle;
        private readonly List<PageHandler> handlers = new List<PageHandler>();

        internal SearchEnumerator(
            UntypedRepository repository,
            SearchRequest request,
            IQueryFactory queryFactory, 
            int defaultPageSize)
        {
            this.repository = repository;
            this.request = request;

            // The token decodes to a query string that is appended to the path; a nonzero Top on
            // the request then overrides the token's Top.
            if (!string.IsNullOrEmpty(request.QueryOptions?.SkipToken))
            {
                var opts = request.QueryOptions.SkipToken.DecodeSkipToken();
                queryOptions = queryFactory.CreateOptions($"{request.Path.ToString(true)}?{opts}", default);
                if (request.QueryOptions.Top != 0)
                {
                    queryOptions.Top = request.QueryOptions.Top;
                }
            }
            else
            {
                queryOptions = queryFactory.CreateOptions(request.Path.ToString(true), request.QueryOptions?.Build());
            }

            // For example, Top 0 with a default of 50 gives a page size of 50, and Top 20 gives
            // 20.
            pageSize = queryOptions.Top == 0 ? defaultPageSize : queryOptions.Top;
            // Kept so Reset can rewind Skip after NextPageAsync has advanced it.
            originalSkip = queryOptions.Skip;
        }

        /// <inheritdoc cref="IGraphEnumerator.LastPage" />
        public bool LastPage { get; private set; }

        /// <inheritdoc/>
        public bool IsNextLinkSupported => true;

        /// <inheritdoc/>
        public long? Count => null;

        /// <inheritdoc cref="IGraphEnumerator.Current" />
        public GraphObject Current { get; private set; }

        /// <inheritdoc cref="IGraphEnumerator.GetNextLink" />
        public string GetNextLink()
        {
            if (LastPage)
            {
                return null;
            }

            // Don't return a skip token until after we've returned the first page.
            if (page == null)
            {
                return null;
            }

            var opts = queryOptions.Build().ToList();
            // If the built options carry no skip, one equal to the page's item count is added.
            if (opts.OfType<SkipOption>().FirstOrDefault() == default(SkipOption))
            {
                opts.Add(new SkipOption(page.Count));
            }

            // The old token is dropped so the new token does not nest it inside itself.
            var skipToken = opts.OfType<SkipTokenOption>().FirstOrDefault();
            if (skipToken != null)
            {
                opts.Remove(skipToken);
            }

            var query = string.Join("&", opts.Select(item => item.ToString()));
            // The link is only a query string holding the encoded token, e.g. "?" followed by the
            // skip token option.
            return $"?{new SkipTokenOption(query.EncodeSkipToken())}";
        }

        /// <inheritdoc cref="IGraphEnumerator.GetDeltaLink" />
        public string GetDeltaLink() => null;

        /// <inheritdoc/>
        public async Task<bool> MoveNextAsync()
        {
            if (entityIndex == PageState.Idle)
            {
                await NextPageAsync();
            }

            // The enumerator does not fetch further pages here; once a page is used up, callers
            // must call NextPageAsync. For example, with 3 items, indices 0, 1 and 2 are returned,
            // and then 2 + 1 >= 3 gives false.
            if (entityIndex == PageState.Idle || entityIndex + 1 >= page?.Count)
            {
                return false;
            }

            Current = page[++entityIndex];
            return true;
        }

        /// <inheritdoc cref="IGraphEnumerator.NextPageAsync" />
        public async Task NextPageAsync()
        {
            page = await repository.DirectSearchAsync(request, queryOptions);
            // Skip is advanced before the handlers run, so GetNextLink called from a handler
            // points past this page.
            queryOptions.Skip += page.Count; // Update skip to the next page.
            entityIndex = PageState.Read;
            // With a page size of 50, 50 items leaves LastPage false and 49 sets it; a full final
            // page is only detected by a later empty read.
            LastPage = pageSize > page.Count;

            foreach (var handler in handlers)
            {
                await handler(page, this);
            }
        }

        /// <inheritdoc/>
        public IEnumerable<PageHandler> PageHandlers => handlers;

        /// <inheritdoc/>
        public void SetPageReadHandler(PageHandler handler)
        {
            // Duplicates are ignored, so each handler runs once per page.
            if (!handlers.Contains(handler))
            {
                handlers.Add(handler);
            }
        }

        /// <inheritdoc/>
        public void RemovePageReadHandler(PageHandler handler) => handlers.Remove(handler);

        /// <inheritdoc/>
        public IEnumerable<GraphObject> GetCurrentPage() => page;

        /// <inheritdoc/>
        public void Reset()
        {
            // With page cleared, GetNextLink returns null until a page is read again.
            page = null;
            LastPage = false;
            Current = null;
            entityIndex = PageState.Idle;
            queryOptions.Skip = originalSkip;
        }

        /// <inheritdoc cref="IDisposable.Dispose" />
        public void Dispose()
        {
        }
    }
}
