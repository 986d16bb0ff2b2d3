/*
 * Runs the rest of the pipeline first, then turns a 401 on a download request into a browser
 * redirect if the client sent no "token" cookie. The redirect points at the app root and carries
 * the original absolute file URL after "#?file=".
 */
using Microsoft.AspNetCore.Http;

using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Extensions
{
    public class HandleUnauthorizedRequestMiddleware
    {
        private readonly RequestDelegate _next;
  
        public HandleUnauthorizedRequestMiddleware(RequestDelegate next)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
        }

        public async Task InvokeAsync(HttpContext context)
        {
            await _next(context);

            if (context.Response.StatusCode == StatusCodes.Status401Unauthorized)
            {
                var path = context.Request.Path;
                if (path.ToString().EndsWith("/download") || path.ToString().EndsWith("/$value"))
                {
                    var token = context.Request.Cookies["token"];
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        context.Response.StatusCode = StatusCodes.Status302Found;

                        var baseUrl = $"{context.Request.Scheme}://{context.Request.Host.Value}{context.Request.PathBase}";
                        // With path base "/app" and path "/files/5/download", Location becomes
                        // "{scheme}://{host}/app/#?file={scheme}://{host}/app/files/5/download".
                        context.Response.Headers["Location"] = $"{baseUrl}/#?file={baseUrl}{path.ToString()}";
                    }
                }
            }
        }
    }
}
