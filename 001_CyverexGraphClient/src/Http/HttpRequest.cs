/*
 * Base for outgoing requests: subclasses supply the body through GetRequestContent, while headers,
 * query values, method, content type and base URI are held here.
 */
using System;
using System.Collections.Specialized;
using System.Net.Http;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.Http
{
    public abstract class HttpRequest
    {
        private readonly NameValueCollection _headers;
        private readonly NameValueCollection _query;

        protected HttpRequest()
        {
            // Both collections ignore key case, so "Accept" and "accept" share one entry.
            _headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            _query = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        }

        public abstract HttpContent GetRequestContent();
        public NameValueCollection Headers => _headers;
        public NameValueCollection Query => _query;
        public Uri BaseUri { get; set; }
        public HttpMethod Method { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// Built afresh on each read from BaseUri and the current query values, so BaseUri must be
        /// set first.
        /// </summary>
        public Uri FullUrl => BaseUri.AppendQuery(_query);
    }
}
