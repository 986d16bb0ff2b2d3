/*
 * Web proxy that forwards every IWebProxy call to an inner proxy. That inner proxy is a custom one
 * built from proxy settings when configured, otherwise the process-wide default proxy. The default
 * is captured once per process, so all instances share it. CheckAsync tests candidate settings
 * with a live request without installing them, and Reconfigure installs them. Calling CheckAsync
 * first lets a bad proxy be rejected before traffic uses it.
 */
namespace Cyverex.ServiceManager.Service;

using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Net;
using System.Net.Http;

public class HttpProxy : IWebProxy
{
    private readonly ILog log;
    private IWebProxy? customProxy;

    private static readonly IWebProxy? defaultProxy;

    static HttpProxy()
    {
        // HttpClient.DefaultProxy reflects the system or environment proxy configuration.
        defaultProxy = System.Net.Http.HttpClient.DefaultProxy!;
        
        if (defaultProxy.Credentials is null)
        {
            // default windows credentials
            defaultProxy.Credentials = CredentialCache.DefaultCredentials;
        }
    }

    public HttpProxy(ILog log)
    {
        this.log = log;

        if (defaultProxy is not null)
        {
            // Check the bypasslist on a system that doesnt bypass local
            if (!defaultProxy.IsBypassed(new Uri("http://127.0.0.1:80")))
            {
                // Logged only as a diagnostic; construction continues either way.
                this.log.Error("Local addresses bypass is not enabled in system proxy settings");
            }

            // Test remote site
            var test = defaultProxy.GetProxy(new Uri("https://graph.microsoft.com"));
            // Logs which URI the system proxy would use for a remote HTTPS address.
            if (test is not null)
            {
                this.log.Error($"Test proxied url: {test}");
            }
        }
    }

    public ICredentials? Credentials
    {
        get { return this.GetInnerProxy()?.Credentials; }
        set
        {
            // When no custom proxy is set, this changes the shared default proxy, which affects
            // every instance.
            var proxy = this.GetInnerProxy();
            if (proxy is not null)
            {
                proxy.Credentials = value;
            }
        }
    }

    public Uri? GetProxy(Uri destination)
    {
        // With no inner proxy the destination is returned unchanged.
        var url = destination;
        var proxy = this.GetInnerProxy();

        if (proxy is not null)
        {
            url = proxy.GetProxy(destination);
            if (this.log.IsDebugEnabled && url is not null && destination is not null && url != destination)
            {
                this.log.Debug($"Proxying {destination} to {url}");
            }
        }

        return url;
    }

    public bool IsBypassed(Uri host)
    {
        // Without an inner proxy, no host counts as bypassed.
        var bypassed = false;
        var proxy = this.GetInnerProxy();

        if (proxy is not null)
        {
            bypassed = proxy.IsBypassed(host);
        }

        return bypassed;
    }

    private IWebProxy? GetInnerProxy()
    {
        return this.customProxy ?? defaultProxy;
    }

    public async Task CheckAsync(proxySettings? proxySettings)
    {
        // Disabled settings, or settings with no address, give null, so the method returns without
        // any check or error.
        var newProxy = this.CreateProxy(proxySettings);

        if (newProxy is not null)
        {
            this.log.Info($"Checking custom proxy {proxySettings?.address} : {proxySettings?.port}");

            try
            {
                using var client =
                    new HttpClient(
                        new HttpClientHandler()
                        {
                            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                            Proxy = newProxy,
                            UseProxy = true
                        })
                    {
                        // A 15 second cap keeps an unreachable proxy from stalling the check.
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                var response = await client.GetStringAsync("https://graph.microsoft.com/beta");

                this.log.Info($"Proxy test response: {response}");
            }
            catch (Exception ex)
            {
                this.log.Error($"Proxy {proxySettings?.address} : {proxySettings?.port} test failed", ex);

                // Any failure, including a timeout or a non-success status, becomes an
                // UnavailableException carrying the original message.
                throw new UnavailableException(Errors.Network_ProxyCheckFailed.SafeFormat(ex.Message));
            }
        }
    }

    public void Reconfigure(proxySettings? proxySettings)
    {
        // Null or disabled settings clear the custom proxy, so calls fall back to the default.
        this.customProxy = this.CreateProxy(proxySettings);
    }

    public IWebProxy? CreateProxy(proxySettings? proxySettings)
    {
        if (proxySettings?.enabled == true && !string.IsNullOrEmpty(proxySettings.address))
        {
            // Port 0 is treated as unset and mapped to 80.
            var port = proxySettings.port == 0 ? 80 : proxySettings.port;

            var newProxy = new WebProxy(proxySettings.address, port)
            {
                BypassProxyOnLocal = true
            };

            // With no user name, the process's own credentials are sent to the proxy.
            if (!string.IsNullOrEmpty(proxySettings.credentials?.userName))
            {
                newProxy.Credentials = new NetworkCredential(proxySettings.credentials?.userName, proxySettings.credentials.password);
            }
            else
            {
                // use local process credentials
                newProxy.Credentials = CredentialCache.DefaultCredentials;
            }

            return newProxy;
        }

        return null;
    }
}
