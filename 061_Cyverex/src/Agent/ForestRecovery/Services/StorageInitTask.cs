/*
 * Sets process-wide defaults for the Azure and AWS storage SDKs when the agent initializes, then
 * finishes synchronously. InitializeAsync first writes Azure's static ClientOptions.Default (retry
 * network timeout, retry count and an HTTP transport built on the injected sockets handler
 * factory), then points AWSConfigs.HttpClientFactory at an adapter over that same factory. Because
 * both targets are static, only clients whose options are created after this runs pick the
 * settings up.
 */
using Cyverex.Agent.ForestRecovery.Client;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Azure.Storage.Files.Shares;
using Azure.Core;
using Azure.Core.Pipeline;
using Amazon;
using Amazon.Runtime;
using Cyverex.Agent.ForestRecovery.Storage.Options;
using log4net;
using Microsoft.Extensions.Options;


namespace Cyverex.Agent.ForestRecovery.Services
{

    /// <summary>
    /// Configure AWS and Azure SDK settings to avoid lingering connections issue
    /// </summary>
    public class StorageInitTask : IInitializationTask
    {
        private readonly ILog _log;
        private readonly ISocketsHttpClientFactory _clientFactory;
        private readonly IOptions<AzureShareClientConfig> _options;

        public StorageInitTask(
            ISocketsHttpClientFactory clientFactory,
            IOptions<AzureShareClientConfig> options,
            ILog log)
        {
            this._log = log;
            this._clientFactory = clientFactory;
            this._options = options;
        }

        public Task InitializeAsync(CancellationToken stoppingToken)
        {
            InitializeAzureStorageSettings();

            // AWS SDK clients obtain their HTTP clients through this adapter, so both clouds draw
            // handlers from one injected factory.
            AWSConfigs.HttpClientFactory = new AwsSdkHttpClientFactory(this._clientFactory);

            return Task.CompletedTask;
        }

        private void InitializeAzureStorageSettings()
        {
            var options = _options.Value;
            // 2147483 seconds (about 24.8 days, the longest timeout the Azure SDK's retry options and
            // HttpClient accept) in practice means no timeout.
            var shareTimeout = options.NetworkTimeout ?? 2147483;
            var networkTimeout = options.NetworkTimeout ?? 2147483;
            var maxRetries = options.MaxRetries ?? 3;
            // A configured value of zero keeps the SDK's own default; a zero retry count is
            // handled the same way below.
            if (networkTimeout != 0)
            {
                ClientOptions.Default.Retry.NetworkTimeout = TimeSpan.FromSeconds(networkTimeout);
            }

            if (maxRetries != 0)
            {
                ClientOptions.Default.Retry.MaxRetries = maxRetries;
            }

            var httpClient = new System.Net.Http.HttpClient(_clientFactory.Create(true));
            if (shareTimeout != 0)
            {
                var shareTimeSpan = TimeSpan.FromSeconds(shareTimeout);
                // Timeouts beyond int.MaxValue milliseconds become infinite: 2147483 s is
                // 2,147,483,000 ms and is kept, while 3,000,000 s exceeds 2,147,483,647 ms.
                httpClient.Timeout = shareTimeSpan > TimeSpan.FromMilliseconds(int.MaxValue) ? System.Threading.Timeout.InfiniteTimeSpan : shareTimeSpan;
            }
            // Azure clients built from default options share this single HttpClient, its handler
            // and its timeout.
            ClientOptions.Default.Transport = new HttpClientTransport(httpClient);
        }
    }
}
