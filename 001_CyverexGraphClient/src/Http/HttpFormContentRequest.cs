/*
 * Request whose body is sent form-url-encoded from the Body dictionary; keys are compared
 * case-insensitively, so names differing only in letter case count as one entry.
 */
namespace Cyverex.Graph.Client.Http
{
    using System.Collections.Generic;
    using System.Net.Http;

    internal sealed class HttpFormContentRequest : HttpRequest
    {
        private readonly Dictionary<string, string> _body = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Body
        {
            get
            {
                return this._body;
            }
        }

        public override HttpContent GetRequestContent()
        {
            return new FormUrlEncodedContent(this.Body);
        }
    }
}
