using System.Collections.Specialized;
using System.Net.Http.Headers;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.Utils
{
    internal static class HttpRequestHeadersExtensions
    {
        internal static HttpRequestHeaders AddHeaders(this HttpRequestHeaders headers, NameValueCollection headersToAdd)
        {
            // Only the source collection is checked; the headers being extended are used as given.
            ExceptionHelper.CheckArgumentNotNull(headersToAdd, "headersToAdd");

            // GetValues returns every value stored under a key, so a header listed twice is added
            // twice rather than overwritten.
            foreach (string key in headersToAdd.AllKeys)
            {
                // need to iterate here because a given header key could be added multiple times
                System.Array.ForEach(headersToAdd.GetValues(key), (value) => headers.Add(key, value));
            }

            // Returns the same headers instance so calls can be chained.
            return headers;
        }
    }
}
