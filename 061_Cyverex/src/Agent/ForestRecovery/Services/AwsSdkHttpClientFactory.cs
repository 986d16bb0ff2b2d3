/*
 * Supplies the HttpClient instances the AWS SDK uses, taking each message handler from the
 * injected ISocketsHttpClientFactory instead of letting the SDK build its own. CreateHttpClient
 * copies the connection limit, redirect setting, proxy, proxy credentials and timeout from the
 * IClientConfig onto the handler and client, and turns automatic decompression off.
 * StorageInitTask installs an instance as AWSConfigs.HttpClientFactory.
 */
using Amazon.Runtime;
using Cyverex.Agent.ForestRecovery.Client;
using HttpClientFactory = Amazon.Runtime.HttpClientFactory;

namespace Cyverex.Agent.ForestRecovery.Services
{
    // This can be removed when AWS implements client resource management
    // https://github.com/aws/aws-sdk-net/blob/7f507018b21ae894648681a95d3cb49f9d9003d4/sdk/src/Core/Amazon.Runtime/Internal/PlatformHttpClientFactory.cs#L25
    class AwsSdkHttpClientFactory : HttpClientFactory
    {
        private readonly ISocketsHttpClientFactory _factory;

        public AwsSdkHttpClientFactory(ISocketsHttpClientFactory factory)
        {
            _factory = factory;
        }

        public override System.Net.Http.HttpClient CreateHttpClient(IClientConfig clientConfig)
        {
            var httpHandler = _factory.Create(true);

            // Only a configured value replaces the limit the factory's handler already has.
            if (clientConfig.MaxConnectionsPerServer.HasValue)
            {
                httpHandler.MaxConnectionsPerServer = clientConfig.MaxConnectionsPerServer.Value;
            }

            // A runtime that does not support one of these setters throws
            // PlatformNotSupportedException, and catching it lets client creation go on with the
            // handler's existing settings.
            try
            {
                httpHandler.AllowAutoRedirect = clientConfig.AllowAutoRedirect;
                httpHandler.AutomaticDecompression = System.Net.DecompressionMethods.None;
            }
            catch (PlatformNotSupportedException)
            {
                //Part of Core Clr
            }

            try
            {
                var proxy = clientConfig.GetWebProxy();
                if (proxy != null)
                {
                    httpHandler.Proxy = proxy;
                }

                // The check reads the handler's proxy, not the local one, so credentials also go
                // on a proxy the factory's handler already carried when GetWebProxy returned null.
                if (httpHandler.Proxy != null &&
                    clientConfig.ProxyCredentials != null)
                {
                    httpHandler.Proxy.Credentials = clientConfig.ProxyCredentials;
                }
            }
            catch (PlatformNotSupportedException)
            {
                //Part of Core Clr
            }

            var httpClient = new System.Net.Http.HttpClient(httpHandler);

            // Without a configured value the HttpClient default of 100 seconds applies.
            if (clientConfig.Timeout.HasValue)
            {
                httpClient.Timeout = clientConfig.Timeout.Value;
            }

            return httpClient;
        }
    }
}
