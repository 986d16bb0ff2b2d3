using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Http
{
    /// <summary>
    /// Used when HTTPS-only is off: requests from this machine may use plain HTTP, a plain HTTP
    /// request from any other machine is redirected (307, method and body kept) to the same URL
    /// over HTTPS on the default port.
    /// </summary>
    public class RedirectRemoteRequestToHttpsMiddleware
    {
        private readonly RequestDelegate next;

        public RedirectRemoteRequestToHttpsMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            if (context.Request.IsHttps || IsLocal(context.Connection))
            {
                await this.next(context);
                return;
            }

            var request = context.Request;
            context.Response.StatusCode = StatusCodes.Status307TemporaryRedirect;
            context.Response.Headers.Location = UriHelper.BuildAbsolute("https", new HostString(request.Host.Host),
                request.PathBase, request.Path, request.QueryString);
        }

        /// <summary>
        /// A request with no remote address (in-process) or from a loopback address or one of the
        /// server's own addresses counts as local.
        /// </summary>
        private static bool IsLocal(ConnectionInfo connection)
        {
            var remote = connection.RemoteIpAddress;

            return remote is null || IPAddress.IsLoopback(remote) || remote.Equals(connection.LocalIpAddress);
        }
    }
}
