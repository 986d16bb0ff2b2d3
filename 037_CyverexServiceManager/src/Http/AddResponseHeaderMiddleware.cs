/*
 * Adds "X-Frame-Options: SAMEORIGIN" to each response that passes through this middleware, so
 * browsers allow framing only by same-origin pages. The header is set before the rest of the
 * pipeline runs.
 */
using Microsoft.AspNetCore.Http;

using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Http
{
    public class AddResponseHeaderMiddleware
    {
        private readonly RequestDelegate next;

        public AddResponseHeaderMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            context.Response.Headers.Add("X-Frame-Options", "SAMEORIGIN");

            await this.next(context);
        }
    }
}
