/*
 * A StatusCodeResult fixed to 204 No Content, built from either a request message or the serving
 * controller, as GraphApiController.NoContent does.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;

namespace Cyverex.Api.Graph.Contracts.Results
{
    public sealed class NoContentResult : StatusCodeResult
    {
        public NoContentResult(HttpRequestMessage request) : base(HttpStatusCode.NoContent, request) { }

        public NoContentResult(ApiController controller) : base(HttpStatusCode.NoContent, controller) { }
    }
}
