/*
 * When the proxy service is enabled, rewrites outgoing requests so they reach the internal
 * authority address. A missing Host header is filled with the authority's host and port. A request
 * aimed at any other host gets the authority's scheme, host and port while keeping its path and
 * query. When the service is disabled, requests pass through unchanged.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Authorization.Contracts;
using Microsoft.Net.Http.Headers;

namespace Cyverex.ServiceManager.Authorization.Identity
{
    internal sealed class AppProxyJwtHttpClientHandler : HttpClientHandler
    {
        private readonly IProxyUriService externalProxyService;
        private readonly Uri authorityUri;

        public AppProxyJwtHttpClientHandler(IProxyUriService externalProxyService, string internalUrl)
        {
            this.externalProxyService = externalProxyService;
            // new Uri throws on a relative or malformed internalUrl, so a bad setting fails at
            // construction.
            authorityUri = new Uri(internalUrl);
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (externalProxyService.Enabled)
            {
                if (!request.Headers.Contains(HeaderNames.Host))
                {
                    var uri = new UriBuilder(authorityUri);

                    request.Headers.Add(HeaderNames.Host, $"{uri.Host}:{uri.Port}");
                }

                if (!StringComparer.OrdinalIgnoreCase.Equals(request.RequestUri.Host, authorityUri.Host))
                {
                    var uri = new UriBuilder(request.RequestUri);

                    uri.Scheme = authorityUri.Scheme;
                    uri.Host = authorityUri.Host;
                    uri.Port = authorityUri.Port;

                    request.RequestUri = uri.Uri;
                }
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
