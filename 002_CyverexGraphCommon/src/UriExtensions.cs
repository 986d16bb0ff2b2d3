/*
 * Uri helpers for building endpoint and request URIs: copying, trimming a trailing slash,
 * appending a path segment and merging query parameters. Each AppendQuery overload parses the
 * current query, adds the new pairs, then rebuilds from the scheme-to-path part with
 * ToQueryString. AppendQueryToRelative reuses that pattern for relative URIs by wrapping them in a
 * placeholder absolute form.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace Cyverex.Graph.Common
{
    public static class UriExtensions
    {
        /// <summary>
        /// A placeholder scheme and host put in front of relative URIs so that the absolute-only
        /// AppendQuery can process them. Its length is cut off again afterwards.
        /// </summary>
        private const string DummyAbsolute = "http://_";

        public static Uri Clone(this Uri uri)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, "uri");
            return new Uri(uri, string.Empty);
        }

        public static Uri TrimTrailingSlash(this Uri uri)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, "uri");

            if (!string.IsNullOrWhiteSpace(uri.Query))
            {
                // URIs with a query can't be trimmed
                return uri;
            }

            var uriString = uri.ToString();
            if (!uriString.EndsWith("/"))
            {
                return uri;
            }

            // TrimEnd removes every trailing slash, so the path "/a//" becomes "/a".
            return new Uri(uriString.TrimEnd(new[] { '/' }));
        }

        public static Uri AppendPath(this Uri uri, string path)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, "uri");
            ExceptionHelper.CheckArgumentNotNull(path, "path");

            var ub = new UriBuilder(uri);
            // Joins with one slash at the boundary: "/" plus "v1.0" gives "/v1.0", "/t1" plus
            // "/oauth2" gives "/t1/oauth2", and "/t1/" plus "/x" gives "/t1/x".
            if (ub.Path.EndsWith("/"))
            {
                ub.Path += path.StartsWith("/") ? path.TrimStart(new[] { '/' }) : path;
            }
            else
            {
                ub.Path += path.StartsWith("/") ? path : "/" + path;
            }
            return ub.Uri;
        }

        /// <summary>
        /// Appends the query parameters to the URI.
        /// </summary>
        public static Uri AppendQuery(this Uri uri, NameValueCollection query)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, "uri");
            ExceptionHelper.CheckArgumentNotNull(query, "query");
            
            var qscoll = HttpUtility.ParseQueryString(uri.Query);
            // Add appends to an existing key rather than replacing it, so a name already in the
            // query ends up with both values.
            qscoll.Add(query);

            // GetLeftPart(UriPartial.Path) drops the old query and any fragment, and the merged
            // collection supplies the new query.
            return new UriBuilder(uri.GetLeftPart(UriPartial.Path)) { Query = qscoll.ToQueryString() }.Uri;
        }

        /// <summary>
        /// Parses query string portion of a given uri.
        /// </summary>
        /// <param name="uri">Uri to parse query string.</param>
        public static NameValueCollection ParseQueryString(this Uri uri)
        {
            return HttpUtility.ParseQueryString(uri.Query);
        }

        public static Uri AppendQuery(this Uri uri, string name, string value)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, "uri");
            ExceptionHelper.CheckArgumentNotNull(name, "name");

            var qscoll = HttpUtility.ParseQueryString(uri.Query);
            qscoll.Add(name, value);

            return new UriBuilder(uri.GetLeftPart(UriPartial.Path)) { Query = qscoll.ToQueryString() }.Uri;
        }

        public static Uri AppendQuery(this Uri uri, IDictionary<string, string> query)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, "uri");
            // GetLeftPart throws for relative URIs, so this overload rejects them up front.
            // AppendQueryToRelative handles those.
            ExceptionHelper.CheckArgumentIsTrue(uri.IsAbsoluteUri, "uri");
            ExceptionHelper.CheckArgumentNotNull(query, "query");

            var qscoll = HttpUtility.ParseQueryString(uri.Query);
            foreach (var pair in query)
            {
                qscoll.Add(pair.Key, pair.Value);
            }

            return new UriBuilder(uri.GetLeftPart(UriPartial.Path)) { Query = qscoll.ToQueryString() }.Uri;
        }

        public static Uri AppendQueryToRelative(this Uri uri, IDictionary<string, string> query)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, "uri");
            ExceptionHelper.CheckArgumentIsFalse(uri.IsAbsoluteUri, "uri");
            ExceptionHelper.CheckArgumentNotNull(query, "query");

            return new Uri(AppendQuery(new Uri(string.Format("{0}{1}", DummyAbsolute, uri)), query).AbsoluteUri.Substring(DummyAbsolute.Length), UriKind.Relative);
        }
    }
}
