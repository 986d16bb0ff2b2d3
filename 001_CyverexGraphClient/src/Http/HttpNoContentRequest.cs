/*
 * Request without a body; the null content makes the senders skip the body and the content type.
 */
namespace Cyverex.Graph.Client.Http
{
    using System.Net.Http;

    internal sealed class HttpNoContentRequest : HttpRequest
    {
        public override HttpContent GetRequestContent()
        {
            return null;
        }
    }
}
