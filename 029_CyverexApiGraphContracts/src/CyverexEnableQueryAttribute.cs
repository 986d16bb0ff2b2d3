/*
 * Extends the OData EnableQuery attribute so that collection queries, after the base applies them,
 * can also get a next-page link. ApplyQuery runs the base query, then AddNextPageIfNeeded reads
 * the attribute's query settings and the request through proxy wrappers and works out an effective
 * page size. It checks the filtered source against that size plus any skip, and if results were
 * limited it stores a link from GetNextPageLink on the request context. Single-entity queries pass
 * to the base unchanged.
 */
using System;
using System.Linq;
using System.Net.Http;
using Cyverex.Api.Graph.Contracts.Attributes;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;

namespace Cyverex.Api.Graph.Contracts
{
    public class CyverexEnableQueryAttribute : EnableQueryAttribute
    {
        /// <summary>
        /// The base result is returned as is; the next-page step only sets the link on the request
        /// context and does not alter the returned query.
        /// </summary>
        public override IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
        {
            // Apply the query that was requested from OData. OData default behavior is to cut at maximum page size.
            // Limits the result set but doesn't show next page.
            var result = base.ApplyQuery(queryable, queryOptions);

            // Handle next page link.
            AddNextPageIfNeeded(this, queryable, queryOptions);

            return result;
        }

        public override object ApplyQuery(object entity, ODataQueryOptions queryOptions) {
            return base.ApplyQuery(entity, queryOptions);
        }
        
        private static void AddNextPageIfNeeded(CyverexEnableQueryAttribute attribute, IQueryable queryable, ODataQueryOptions queryOptions)
        {
            var proxy = new EnableQueryAttributeProxy(attribute);
            var settings = proxy.QuerySettings;
            if (settings == null)
                return;

            // Page size starts at -1 for none, and an explicit PageSize wins over the model-bound
            // one. If neither is set, Math.Min with a header or $top keeps it at -1, so no link is
            // added.
            var pageSize = -1;
            if (settings.PageSize != null)
                pageSize = settings.PageSize.Value;
            else
            {
                var settingsProxy = new ODataQuerySettingsProxy(settings);
                if (settingsProxy.ModelBoundPageSize != null)
                    pageSize = settingsProxy.ModelBoundPageSize.Value;
            }

            var queryOptionsProxy = new ODataQueryOptionsProxy(queryOptions);
            var requestProxy = queryOptionsProxy.InternalRequestProxy;

            // 3. See if client sent Prefer: maxpagesize=X header
            var headerSize = -1;
            if (RequestPreferenceHelpersProxy.RequestPrefersMaxPageSize(requestProxy.Headers, out headerSize))
                pageSize = Math.Min(pageSize, headerSize);

            // 4. See if there is a query option, $top=X
            if (queryOptionsProxy.IsAvailableODataQueryOption(queryOptions.Top, AllowedQueryOptions.Top))
                pageSize = Math.Min(pageSize, queryOptions.Top.Value);

            // The smallest value wins: settings of 50, Prefer maxpagesize=20 and $top=10 give a
            // page size of 10.
            if (pageSize > 0) 
            {
                var limit = pageSize;
                // Skipped rows come before the page, so they add to the limit: a page size of 10
                // with $skip=30 checks against 40.
                if (queryOptionsProxy.IsAvailableODataQueryOption(queryOptions.Skip, AllowedQueryOptions.Skip))
                    limit += queryOptions.Skip.Value;

                bool resultsLimited;
                var limitSource = queryable;
                // Only $filter is applied to the original queryable before the limit check, so
                // other query options do not shape it.
                if (queryOptionsProxy.IsAvailableODataQueryOption(queryOptions.Filter, AllowedQueryOptions.Filter))
                    limitSource = queryOptions.Filter.ApplyTo(queryable, settings);
                // The resultsLimited flag from this call alone decides whether a next link is
                // written.
                ODataQueryOptionsProxy.LimitResults(limitSource, limit, out resultsLimited);

                // NOTE! may end up with more entities than requested at the end, because we don't know how many
                // possible continuation entities we have.
                if (resultsLimited)
                {
                    var queryUri = requestProxy.RequestUri;
                    var requestContextProxy = new InternalContextProxy(requestProxy.Context);
                    var nextLink = requestContextProxy.NextLink;
                    if (queryUri != null && queryUri.IsAbsoluteUri)
                    {
                        var innerRequestMessage = requestProxy.InnerRequest;
                        if (innerRequestMessage != null)
                        {
                            // The link is built from the page size, not from the limit that
                            // includes the skip.
                            var newNextLink = GetNextPageLink(innerRequestMessage, pageSize);
                            requestContextProxy.NextLink = newNextLink;
                        }
                    }
                }
            }
        }

        private static Uri GetNextPageLink(System.Net.Http.HttpRequestMessage request, int pageSize)
        {
            // Throws when the request or its URI is missing or relative; the caller checked the
            // proxy's URI, not this request's.
            if (request?.RequestUri == null || !request.RequestUri.IsAbsoluteUri)
                throw new InvalidOperationException();

            return GetNextPageHelper.GetNextPageLink(request.RequestUri, request.GetQueryNameValuePairs(), pageSize);
        }
    }
}
