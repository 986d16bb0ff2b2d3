/*
 * Enumerates LDAP search results one converted object at a time, fetching pages on demand over the
 * given connection. ReadPageAsync runs the shared SearchRequest with either a DirSync control for
 * delta queries or a paged-results control, writes the returned cookie back into that request so
 * the next run continues, converts the entries through the callback and sets LastPage.
 * MoveNextAsync loads the first page lazily, using index -2 for "nothing fetched" and -1 for "page
 * loaded, before its first item". GetNextLink and GetDeltaLink turn the last response's cookies
 * into resumable query strings, and Reset returns to the unfetched state.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Ldap;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers
{
    /// <summary>
    /// An LDAP directory enumerator. Supports server-side paging and delta queries.
    /// </summary>
    internal class ActiveDirectoryEnumerator : GraphEnumerator
    {
        private readonly ILog logger;
        private readonly IConnection connection;
        private readonly SearchRequest request;
        private readonly int pageSize;
        private readonly IQueryOptions options;
        private readonly Func<SearchResultEntry, Task<GraphObject>> convertCallback;
        /// <summary>
        /// Latest search response, read by both link methods; it is null before the first fetch,
        /// after Reset and after a failed scoped query.
        /// </summary>
        private SearchResponse response;
        /* PAGING */
        private int currentIndex;
        private List<GraphObject> currentPage = new();

        /// <summary>
        /// The request is kept and changed in place: each fetch overwrites its paging or DirSync
        /// cookie, so successive executions walk forward through the results.
        /// </summary>
        internal ActiveDirectoryEnumerator(ILog logger, IConnection connection, SearchRequest request, int pageSize, IQueryOptions options, Func<SearchResultEntry, Task<GraphObject>> convertCallback)
        {
            this.logger = logger;
            this.connection = connection;
            this.request = request;
            this.pageSize = pageSize;
            this.convertCallback = convertCallback;
            this.options = options;
            /* PAGING */
            this.currentIndex = -2;
            this.LastPage = false;
        }

        /// <summary>
        /// Gets next link used for fetching the next set of results.
        /// </summary>
        /// <returns></returns>
        public override string GetNextLink()
        {
            if (LastPage)
                return null;
            // Before any fetch, the original options are returned unchanged, so resuming starts
            // from the beginning.
            if (response == null)
                return this.options.ToString();
            var pagedResults = this.response?.GetControl<PageResultResponseControl>();
            var dirSyncResult = this.response?.GetControl<DirSyncExResponseControl>();
            if (pagedResults == null && dirSyncResult == null)
                return null; // End of data
            // The cookies from the last response are combined with the caller's order, filter, top
            // and skip, joined with "&" after a leading "?".
            var queryOptions = new List<QueryOption>();
            if (pagedResults?.Cookie != null)
                queryOptions.Add(new SkipTokenOption(AdExtensions.CookieToToken(pagedResults.Cookie)));
            if (dirSyncResult?.Cookie != null)
                queryOptions.Add(new DeltaTokenOption(AdExtensions.CookieToToken(dirSyncResult.Cookie)));
            if (!string.IsNullOrWhiteSpace(this.options.Order?.Value))
                queryOptions.Add(new OrderOption(this.options.Order.Value, this.options.Order.Direction == OrderByDirection.Ascending));
            if (!string.IsNullOrWhiteSpace(this.options.Filter?.Value))
                queryOptions.Add(new QueryOption("$filter", this.options.Filter.Value));
            if (this.options.Top > 0)
                queryOptions.Add(new TopOption(this.options.Top));
            if (this.options.Skip > 0)
                queryOptions.Add(new SkipOption(this.options.Skip));
            return '?' + string.Join("&", queryOptions.Select(a => a.ToString()));
        }
        public override string GetDeltaLink()
        {
            var dirSyncResult = this.response?.GetControl<DirSyncExResponseControl>();
            // A missing or empty DirSync cookie gives no delta link.
            if (dirSyncResult?.Cookie == null || dirSyncResult.Cookie.Length == 0) return null;
            return $"?$deltatoken={AdExtensions.CookieToToken(dirSyncResult.Cookie)}";
        }

        /* PAGING */
        public override async Task<bool> MoveNextAsync()
        {
            // Index -2 means no page has been read yet, so the first call loads one before
            // advancing.
            if (this.currentIndex == -2)
            {
                await this.NextPageAsync();
            }

            this.currentIndex++;
            // ReadPageAsync leaves the index at -1, so the first increment reaches 0; with three
            // items, indices 0 to 2 succeed and 3 returns false.
            var success = this.currentPage.Count > this.currentIndex && this.currentIndex >= 0;
            if (success)
            {
                this.Current = this.currentPage[this.currentIndex];
            }

            return success;
        }
        protected override async Task<IEnumerable<GraphObject>> ReadPageAsync()
        {
            if (this.options.IsDelta)
            {
                var dirSyncRequestCtrl = request.GetControl<DirSyncExRequestControl>();
                response = await connection.ExecuteAsync<SearchResponse>(request);
                var dirSyncResult = response?.GetControl<DirSyncExResponseControl>();
                // Copying the cookie into the request control lets the next execution continue
                // where this one stopped.
                if (dirSyncResult != null && dirSyncRequestCtrl != null) dirSyncRequestCtrl.Cookie = dirSyncResult.Cookie;
                // Continue loop while MoreData is set, we updated the cookie above
                LastPage = dirSyncResult == null || !dirSyncResult.MoreData;
            }
            else
            {
                var reqPageCtrl = request.GetControl<PageResultRequestControl>();
                // If the caller's request has no paging control, one sized by pageSize is added.
                if (reqPageCtrl == null) // Add the page control if missing...
                    request.Controls.Add(reqPageCtrl = new PageResultRequestControl(this.pageSize));
                PageResultResponseControl pagedResults;
                try
                {
                    response = await connection.ExecuteAsync<SearchResponse>(request);
                }
                catch (ScopedQueryException ex)
                {
                    // Probably unsupported extension attribute
                    var asq = request.Controls.OfType<AsqRequestControl>().FirstOrDefault();
                    logger.Warn($"Failed to get ASQ items {asq?.AttributeName} : {ex.Message}");
                    // A ScopedQueryException ends enumeration: with LastPage set and response
                    // null, the page stays empty and GetNextLink returns null.
                    LastPage = true;
                    response = null;
                }
                pagedResults = response?.GetControl<PageResultResponseControl>();
                if (pagedResults != null)
                {
                    // An empty or missing cookie means the server has no further pages.
                    LastPage = pagedResults.Cookie == null || pagedResults.Cookie.Length == 0;
                    reqPageCtrl.Cookie = pagedResults?.Cookie;
                }
            }
            /* load current page data */
            this.currentPage.Clear();
            if (response?.Entries != null)
            {
                // Only SearchResultEntry items are converted, awaited one at a time in server
                // order.
                foreach (var entry in response.Entries.OfType<SearchResultEntry>())
                {
                    this.currentPage.Add(await convertCallback.Invoke(entry));
                }
            }
            /* PAGING */
            this.currentIndex = -1;
            // With the index reset to -1, the next MoveNextAsync yields the first item of this
            // page.
            return this.currentPage;
        }
        public override void Reset()
        {
            response = null;
            LastPage = false;
            Current = null;
            // Back to -2, so the next MoveNextAsync fetches again; that fetch clears the old page.
            currentIndex = -2;
        }
    }
}
