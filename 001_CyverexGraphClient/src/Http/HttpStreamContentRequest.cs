/*
 * Request whose body is a caller-supplied stream wrapped in StreamContent; a null Stream gives a
 * request with no content.
 */
using System.IO;
using System.Net.Http;

namespace Cyverex.Graph.Client.Http
{
    internal sealed class HttpStreamContentRequest : HttpRequest
    {
        public Stream Stream { get; set; }

        public override HttpContent GetRequestContent()
        {
            return Stream != null ? new StreamContent(Stream) : null;
        }
    }
}
