// Stand-in for the Microsoft.AspNet.WebApi.Owin package (not served by any registry here): UseWebApi hands each OWIN
// request to the served Web API (System.Web.Http.HttpServer) and writes its answer back to the OWIN response.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(typeof(System.Web.Http.Owin.HttpMessageHandlerAdapter), new HttpServer(configuration));
        }
    }
}

namespace System.Web.Http.Owin
{
    public class HttpMessageHandlerAdapter : OwinMiddleware
    {
        private readonly HttpMessageInvoker _invoker;

        public HttpMessageHandlerAdapter(OwinMiddleware next, HttpServer server)
            : base(next)
        {
            _invoker = new HttpMessageInvoker(server, false);
        }

        public override async Task Invoke(IOwinContext context)
        {
            var owinRequest = context.Request;
            var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), owinRequest.Uri);
            var body = owinRequest.Body;
            if (body != null && owinRequest.Method != "GET" && owinRequest.Method != "HEAD")
            {
                request.Content = new StreamContent(body);
            }
            foreach (var header in owinRequest.Headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                {
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            request.Properties["MS_OwinContext"] = context;
            request.Properties["MS_OwinEnvironment"] = context.Environment;
            if (owinRequest.User != null)
            {
                request.Properties["MS_UserPrincipal"] = owinRequest.User;
                Thread.CurrentPrincipal = owinRequest.User;
            }

            var response = await _invoker.SendAsync(request, CancellationToken.None);
            context.Response.StatusCode = (int)response.StatusCode;
            foreach (var header in response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
            {
                foreach (var value in header.Value)
                {
                    context.Response.Headers.Append(header.Key, value);
                }
            }
            if (response.Content != null)
            {
                await response.Content.CopyToAsync(context.Response.Body);
            }
        }
    }
}
