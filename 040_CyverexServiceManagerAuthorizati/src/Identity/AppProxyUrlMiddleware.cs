/*
 * Runs as request middleware and, when proxy settings are enabled with a URL, makes IdentityServer
 * build its public URLs from the proxy address rather than the incoming host. This happens only
 * when the request carries one of the configured headers, or when no headers are configured. The
 * origin comes from the proxy URL and the base path from the request's PathBase, both with
 * trailing slashes trimmed. The request then continues down the pipeline either way.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Authorization.Contracts;
using IdentityServer4.Extensions;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Authorization.Identity
{
    internal class AppProxyUrlMiddleware
    {
        private readonly RequestDelegate next;
        private readonly IOptions<ProxySettings> proxySettings;
        private readonly ILog logger;

        public AppProxyUrlMiddleware(RequestDelegate next, IOptions<ProxySettings> proxySettings, ILog logger)
        {
            EnsureThat.EnsureArg.IsNotNull(next, nameof(next));
            EnsureThat.EnsureArg.IsNotNull(proxySettings, nameof(proxySettings));
            EnsureThat.EnsureArg.IsNotNull(proxySettings.Value, nameof(proxySettings));

            this.next = next;
            this.proxySettings = proxySettings;
            this.logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (proxySettings.Value?.Enabled ?? false)
            {
                if (!string.IsNullOrWhiteSpace(proxySettings.Value?.Url) && CheckHeaders(context.Request.Headers))
                {
                    logger.InfoFormat("Set identity server origin: {0}", proxySettings.Value.Url);
                    context.SetIdentityServerOrigin(proxySettings.Value.Url.TrimEnd('/'));
                    context.SetIdentityServerBasePath(context.Request.PathBase.Value.TrimEnd('/'));
                }
            }

            await next.Invoke(context);
        }

        private bool CheckHeaders(IHeaderDictionary headers)
        {
            var validHeaders = proxySettings?.Value?.Headers;

            // A missing or empty header list means every request qualifies.
            if (validHeaders == null || validHeaders.Length == 0)
            {
                return true;
            }

            foreach (var validHeader in validHeaders)
            {
                // Only the header's presence counts; its value is ignored, and header names are
                // matched case-insensitively.
                if (headers.ContainsKey(validHeader))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
