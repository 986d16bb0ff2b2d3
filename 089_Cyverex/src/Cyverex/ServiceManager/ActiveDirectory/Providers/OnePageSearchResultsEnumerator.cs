/*
 * Walks the results of an LDAP search one server page at a time and turns each SearchResultEntry
 * into a GraphObject through a caller-supplied callback. The first MoveNextAsync call fetches a
 * page, and later pages are fetched only when the caller calls NextPageAsync, usually while
 * LastPage is false. The paged-results and DirSync cookies returned by the server are written back
 * into the shared request's controls, so each new execution resumes where the previous one
 * stopped. GetNextLink and GetDeltaLink turn the same cookies into query strings for continuing
 * later. Registered page handlers are notified after each page is loaded.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.Protocols;
    using System.Linq;
    using System.Threading.Tasks;
    using Contracts;
    using Contracts.Exceptions;
    using Extensions;
    using log4net;
    using Ldap;
    using Provider.Contracts.Query;
    using Provider.Contracts.SearchResults;
    using Cyverex.ServiceManager.Schema.Contracts.Models;

    internal class OnePageSearchResultsEnumerator : IGraphEnumerator
    {
        private readonly ILog logger;
        private readonly IConnection connection;
        /// <summary>
        /// NextPageAsync mutates this request: it adds a paging control once and rewrites control
        /// cookies after each response.
        /// </summary>
        private readonly SearchRequest request;
        private readonly int pageSize;
        private readonly IQueryOptions options;
        private readonly Func<SearchResultEntry, Task<GraphObject>> convertCallback;
        /// <summary>
        /// Holds the latest server reply, which is null before the first fetch, after Reset, and
        /// after a failed scoped query; both link builders read their cookies from it.
        /// </summary>
        private SearchResponse response;

        /// <summary>
        /// A value of -2 means no page has been fetched yet, and -1 means a page was just loaded
        /// and none of its items has been read.
        /// </summary>
        private int currentIndex;
        /// <summary>
        /// The same list instance is cleared and refilled for every page.
        /// </summary>
        private List<GraphObject> currentPage = new List<GraphObject>();

        internal OnePageSearchResultsEnumerator(ILog logger, IConnection connection, SearchRequest request, int pageSize, IQueryOptions options, Func<SearchResultEntry, Task<GraphObject>> convertCallback)
        {
            this.logger = logger;
            this.connection = connection;
            this.request = request;
            this.pageSize = pageSize;
            this.convertCallback = convertCallback;
            this.options = options;
            this.currentIndex = -2;
            this.LastPage = false;
        }

        public bool LastPage { get; private set; }

        public bool IsNextLinkSupported => true;

        /// <summary>
        /// Server paging gives no total, so no count is reported.
        /// </summary>
        public long? Count => null;

        public GraphObject Current { get; private set; }

        public string GetNextLink()
        {
            if (this.LastPage)
            {
                return null;
            }

            if (this.response == null)
            {
                // Before anything has been fetched, the original query options serve as the link,
                // so the query can be started from the beginning.
                return this.options.ToString();
            }

            var pageResponseCtl = this.response?.GetControl<PageResultResponseControl>();
            var dirSyncResponseCtl = this.response?.GetControl<DirSyncExResponseControl>();
            // Without a paging or DirSync control in the reply there is no cookie to continue
            // from.
            if (pageResponseCtl == null && dirSyncResponseCtl == null)
            {
                return null;
            }

            // The parts are added in a fixed order: skip token, delta token, order, filter, top,
            // then skip, each only when set. They are joined with "&" after a leading "?".
            var queryOptions = new List<QueryOption>();
            if (pageResponseCtl is { Cookie: { } })
            {
                queryOptions.Add(new SkipTokenOption(pageResponseCtl.Cookie.CookieToToken()));
            }

            if (dirSyncResponseCtl is { Cookie: { } })
            {
                queryOptions.Add(new DeltaTokenOption(dirSyncResponseCtl.Cookie.CookieToToken()));
            }

            if (!string.IsNullOrWhiteSpace(this.options.Order?.Value))
            {
                queryOptions.Add(new OrderOption(this.options.Order.Value, this.options.Order.Direction == Microsoft.OData.UriParser.OrderByDirection.Ascending));
            }

            if (!string.IsNullOrWhiteSpace(this.options.Filter?.Value))
            {
                queryOptions.Add(new QueryOption("$filter", this.options.Filter.Value));
            }

            if (this.options.Top > 0)
            {
                queryOptions.Add(new TopOption(this.options.Top));
            }

            if (this.options.Skip > 0)
            {
                queryOptions.Add(new SkipOption(this.options.Skip));
            }

            return "?" + string.Join("&", queryOptions.Select(a => a.ToString()));
        }

        public string GetDeltaLink()
        {
            // A missing or zero-length DirSync cookie gives no delta link.
            if (this.response?.GetControl<DirSyncExResponseControl>() is { } dirSyncResponseCtl && dirSyncResponseCtl.Cookie != null && dirSyncResponseCtl.Cookie.Length != 0)
            {
                return $"?$deltatoken={dirSyncResponseCtl.Cookie.CookieToToken()}";
            }

            return null;
        }

        public async Task<bool> MoveNextAsync()
        {
            // Only the very first call fetches a page; after that, moving to another page needs an
            // explicit NextPageAsync call.
            if (this.currentIndex == -2)
            {
                await this.NextPageAsync();
            }

            this.currentIndex++;

            // For a three-item page the index goes 0, 1, 2 and returns true, then 3 returns false.
            // Further calls keep returning false, and Current keeps the last item.
            var res = this.currentPage.Count > this.currentIndex && this.currentIndex >= 0;
            if (res)
            {
                this.Current = this.currentPage[this.currentIndex];
            }

            return res;
        }

        public async Task NextPageAsync()
        {
            if (options.IsDelta)
            {
                // This control is updated in place with the reply's cookie, so the next execution
                // of the same request continues the sync.
                var dirSyncRequestCtl = request.GetControl<DirSyncExRequestControl>();
                this.response = await this.connection.ExecuteAsync<SearchResponse>(request);
                var dirSyncResponseCtl = this.response?.GetControl<DirSyncExResponseControl>();
                if (dirSyncResponseCtl != null && dirSyncRequestCtl != null)
                {
                    dirSyncRequestCtl.Cookie = dirSyncResponseCtl.Cookie;
                }

                // The sync ends when the reply has no DirSync control or reports no more data.
                this.LastPage = dirSyncResponseCtl == null || !dirSyncResponseCtl.MoreData;
            }
            else
            {
                // Request page ctl is only applied for regular search. Delta query does not support page size
                var reqPageCtrl = this.request.GetControl<PageResultRequestControl>() ??
                                  new PageResultRequestControl(this.pageSize);
                // The control is added to the request only on the first call; later calls reuse
                // the one already attached.
                if (request.GetControl<PageResultRequestControl>() == null)
                {
                    this.request.Controls.Add(reqPageCtrl);
                }

                try
                {
                    this.response = await this.connection.ExecuteAsync<SearchResponse>(request);
                }
                catch (ScopedQueryException ex)
                {
                    // A failing attribute-scoped query is logged and treated as the last page; the
                    // response field is cleared so no earlier entries are returned again.
                    this.response = null;
                    var asqRequestCtl = this.request.Controls.Cast<DirectoryControl>().OfType<AsqRequestControl>().FirstOrDefault();
                    logger.Warn("Failed to get ASQ items " + asqRequestCtl?.AttributeName + " : " + ex.Message);
                    this.LastPage = true;
                }

                if (this.response?.GetControl<PageResultResponseControl>() is { } resPagedCtl)
                {
                    // An empty or null cookie marks the final page. Otherwise the cookie is copied
                    // into the request control so the next execution asks for the following page.
                    this.LastPage = resPagedCtl.Cookie == null || resPagedCtl.Cookie.Length == 0;
                    reqPageCtrl.Cookie = resPagedCtl?.Cookie;
                }
            }

            this.currentPage.Clear();
            if (this.response?.Entries != null)
            {
                // Entries are converted one at a time, each awaited before the next, so the page
                // keeps the server's order.
                foreach (var entry in this.response.Entries.OfType<SearchResultEntry>())
                {
                    this.currentPage.Add(await this.convertCallback.Invoke(entry));
                }
            }

            // Setting -1 makes the next MoveNextAsync land on index 0 of the new page.
            this.currentIndex = -1;

            // Page handlers see each page once it is read; a failing handler stops neither paging
            // nor the other handlers.
            foreach (var handler in this.handlers)
            {
                try
                {
                    await handler(this.currentPage, this);
                }
                catch (Exception)
                {
                }
            }
        }

        private readonly List<PageHandler> handlers = new List<PageHandler>();

        public IEnumerable<PageHandler> PageHandlers => this.handlers;

        public void SetPageReadHandler(PageHandler handler)
        {
            // The same delegate registered twice is invoked only once per page.
            if (!this.handlers.Contains(handler))
            {
                this.handlers.Add(handler);
            }
        }

        public void RemovePageReadHandler(PageHandler handler)
        {
            this.handlers.Remove(handler);
        }

        public IEnumerable<GraphObject> GetCurrentPage()
        {
            // This returns the live list, which the next NextPageAsync call clears and refills.
            return this.currentPage;
        }

        /// <summary>
        /// Restores the not-started state so the next MoveNextAsync fetches again. The request and
        /// the cookies in its controls are left unchanged.
        /// </summary>
        public void Reset()
        {
            this.response = null;
            this.LastPage = false;
            this.Current = null;
            this.currentIndex = -2;
        }

        /// <summary>
        /// The enumerator holds nothing of its own to release; the connection is not closed here.
        /// </summary>
        public void Dispose()
        {
            // Nothing
        }
    }
}
