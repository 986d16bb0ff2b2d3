/*
 * Request whose body is a string wrapped in StringContent; a null Content gives no body, but an
 * empty string still sends one.
 */
using System.Net.Http;

namespace Cyverex.Graph.Client.Http
{
    internal sealed class HttpStringContentRequest : HttpRequest
    {
        public string Content { set; get; }

        public override HttpContent GetRequestContent()
        {
            return Content != null ? new StringContent(Content) : null;
        }
    }
}
