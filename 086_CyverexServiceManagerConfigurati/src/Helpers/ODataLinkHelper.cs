using System;
using System.Linq;

using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Configuration.Routing.Helpers
{
    /// <summary>
    /// Provides odata link helper.
    /// </summary>
    public static class ODataLinkHelper
    {
        /// <summary>
        /// Gets the key value.
        /// </summary>
        /// <typeparam name="TKey">The type of the key.</typeparam>
        /// <param name="request">The http request.</param>
        /// <param name="uri">The generated uri of key.</param>
        /// <returns>The key value.</returns>
        public static TKey GetKeyValue<TKey>(this HttpRequest request, Uri uri)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(uri);

            // Only the first key segment of the link is used, so nested keys after it are ignored.
            KeySegment keySegment = GetOdataPath(request, uri).Segments.OfType<KeySegment>().FirstOrDefault();
            if (keySegment == null)
            {
                throw new InvalidOperationException("Key segment is missing.");
            }

            // Takes the first key value only and casts it directly; a composite key or a
            // mismatched TKey type throws here.
            return (TKey)keySegment.Keys.First().Value;
        }

        /// <summary>
        /// Gets the odata path.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="uri">The uri.</param>
        /// <returns>The odata path.</returns>
        public static Microsoft.AspNet.OData.Routing.ODataPath GetOdataPath(this HttpRequest request, Uri uri)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(uri);

            // Builds the service root link with no segments so its length can be cut off the given
            // uri.
            string link = request.GetUrlHelper().CreateODataLink(request.ODataFeature().RouteName, request.GetPathHandler(), new System.Collections.Generic.List<ODataPathSegment>());

            // Assumes the uri begins with the service root plus one separator character; removing
            // root length plus one leaves the relative OData path.
            string odataPath = uri.OriginalString.Remove(0, link.Length + 1);
            return request.GetPathHandler().Parse(link, odataPath, request.GetRequestContainer());
        }
    }
}
