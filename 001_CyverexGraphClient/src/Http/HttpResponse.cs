/*
 * Holds a received response's status, request URI and headers, with the body as text in Body or as
 * bytes in BinaryBody with IsBinaryStream set.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace Cyverex.Graph.Client.Http
{
    public sealed class HttpResponse
    {
        /// <summary>
        /// Case-insensitive, so header lookups match whatever the casing.
        /// </summary>
        private readonly NameValueCollection _headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        public NameValueCollection Headers => _headers;
        public string Body { get; set; }
        public bool IsBinaryStream { get; set; }
        public byte[] BinaryBody { get; set; }
        public HttpStatusCode HttpStatusCode { set; get; }
        public Uri RequestUri { get; set; }
    }
}
