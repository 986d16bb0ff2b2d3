/*
 * Sends Content as a raw byte body; when Content is null, no body or content type is attached.
 */
namespace Cyverex.Graph.Client.Http
{
    using System.Net.Http;

    internal sealed class HttpOctetStreamRequest : HttpRequest
    {
        public byte[] Content { get; set; }

        public override HttpContent GetRequestContent()
        {
            if (Content != null)
            {
                return new ByteArrayContent(Content);
            }

            return null;
        }
    }
}
