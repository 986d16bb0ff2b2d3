using Flurl.Http.Configuration;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cyverex.Agent.ForestRecovery.Client
{
  public class HttpClientFactory : DefaultHttpClientFactory
  {
    private readonly ILog log;
    private readonly ISocketsHttpClientFactory socketHttpClientFactory;

    /// <summary>
    /// Pinned values are compared case-insensitively, so upper- and lower-case hex thumbprints both
    /// match.
    /// </summary>
    private readonly HashSet<string> _trustedCertificates = new(System.StringComparer.InvariantCultureIgnoreCase);
    public HttpClientFactory(IServiceProvider container, IEnumerable<string>? trustedCertificates)
    {
      this.log = container.GetService<ILog>()!;
      this.socketHttpClientFactory = container.GetService<ISocketsHttpClientFactory>()!;

      if (trustedCertificates != null)
      {
        _trustedCertificates.UnionWith(trustedCertificates);
      }

    }
    public override HttpMessageHandler CreateMessageHandler()
    {
      var handler = this.socketHttpClientFactory.Create(false);
      handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
      {
        // Certificates that pass normal validation are accepted without looking at the pinned
        // list.
        if (sslPolicyErrors == SslPolicyErrors.None)
          return true; // Good certificate.

        // The only reason we support this is because the Initial Setup allows us to present a trusted certificate

        if (certificate is not X509Certificate2 cert2)
          return false;

        //First, look for the thumbprint
        if (_trustedCertificates.Contains(cert2.Thumbprint))
        {
          return true;
        }

        // Then switch to sha-256
        try
        {
          // If the SHA-256 hash is unavailable, the exception is swallowed and only the thumbprint
          // check above applies.
          string certHashString = certificate.GetCertHashString(HashAlgorithmName.SHA256);
          if (_trustedCertificates.Contains(certHashString))
          {
            return true;
          }
        }
        catch
        {
          //windows 2012r2 doesn't support sha-256 hash in GetCertHashString call
        }

        // Something else is wrong e.g. the host name is not valid
        var target = (sender as SslStream)?.TargetHostName ?? (sender as HttpRequestMessage)?.RequestUri?.ToString() ?? "";
        log.Warn($"Cannot trust certificate for requested target: {target}. Connection rejected");
        return false;
      };

      try
      {
        // Cookies are turned off so that no session state is carried between requests on this
        // handler.
        handler.UseCookies = false;
      }
      catch (PlatformNotSupportedException)
      {
        // Browser http stack in Blazor WASM throws for any property sets
      }

      // Don't allow silent redirects, as this hides important error information (e.g. 300s and 400s).
      // Callers should handle redirects manually via HttpResponseMessage.Headers.Location. 
      handler.AllowAutoRedirect = false;

      // HttpCompletionOption.ResponseHeadersRead and a Stream for the response content are prefered to avoid buffering entire response content
      // If buffering is required, HttpCompletionOption.ResponseContentRead will also work with gzip/deflate.
      handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

      return handler;
    }
  }
}
