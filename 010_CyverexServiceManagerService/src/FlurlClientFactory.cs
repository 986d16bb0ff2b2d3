/*
 * Flurl HTTP client factory that applies the optional timeout and proxy from the injected client
 * settings on top of the base factory's defaults.
 */
namespace Cyverex.ServiceManager.Service;

using Flurl.Http.Configuration;
using log4net;
using System.Net;
using System.Net.Http;

public class FlurlClientFactory : DefaultHttpClientFactory
{
    private readonly ILog log;
    private readonly Service.Contracts.IHttpClientSettings? clientSettings;

    public FlurlClientFactory(ILog log, Service.Contracts.IHttpClientSettings? clientSettings)
    {
        this.log = log;
        this.clientSettings = clientSettings;
    }

    public override HttpClient CreateHttpClient(HttpMessageHandler handler)
    {
        var timeout = this.clientSettings?.GetClientTimeout();
        var client = base.CreateHttpClient(handler);
        // A null or zero timeout keeps whatever timeout the base factory set.
        if(timeout is not null && timeout != TimeSpan.Zero)
        {
            client.Timeout = timeout.Value;
        }

        this.log.Debug($"Creating Flurl client. Timeout: {timeout}");

        return client;
    }

    public override HttpMessageHandler CreateMessageHandler()
    {
        var result = base.CreateMessageHandler();
        var proxy = this.clientSettings?.GetProxy();
        if(proxy is null)
        {
            return result;
        }

        // The base handler is reused when it is an HttpClientHandler. Otherwise it is replaced by
        // a new handler with gzip and deflate enabled, and the base handler is dropped.
        var handler = result as HttpClientHandler ?? new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        this.log.Debug("Creating Flurl client handler");

        handler.Proxy = proxy;
        handler.UseProxy = true;
        return handler;
    }
}
