// Stand-in for the Microsoft.Azure.Relay.AspNetCore package (not served here): the relay options whose url prefixes
// are relay connection strings added and removed while the service runs, the server that opens a listener for each,
// and the connections that hand out a token for an agent. Listeners connect to the endpoint their connection string
// names (a setting that points at this machine when run here); requests arriving over a relay are not served.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;

namespace Microsoft.Azure.Relay.AspNetCore
{
    public class AzureRelayOptions
    {
        public UrlPrefixCollection UrlPrefixes { get; } = new UrlPrefixCollection();
    }

    /// <summary>Relay connection strings; each added one gets an open listener, each removed one is closed.</summary>
    public class UrlPrefixCollection
    {
        readonly ConcurrentDictionary<string, HybridConnectionListener> _listeners = new ConcurrentDictionary<string, HybridConnectionListener>();

        public IWebProxy Proxy { get; set; }

        public int Count => _listeners.Count;

        public async Task AddAsync(string connectionString)
        {
            var listener = new HybridConnectionListener(connectionString) { Proxy = Proxy };
            await listener.OpenAsync();
            if (!_listeners.TryAdd(connectionString, listener))
            {
                await listener.CloseAsync();
            }
        }

        public async Task RemoveAsync(string connectionString)
        {
            if (_listeners.TryRemove(connectionString, out var listener))
            {
                await listener.CloseAsync();
            }
        }

        public async Task ClearAsync()
        {
            foreach (var connectionString in _listeners.Keys)
            {
                await RemoveAsync(connectionString);
            }
        }
    }

    public class AzureRelayServer : IServer
    {
        readonly AzureRelayOptions _options;

        public AzureRelayServer(AzureRelayOptions options)
        {
            _options = options;
        }

        public IFeatureCollection Features { get; } = new FeatureCollection();

        public Task StartAsync<TContext>(IHttpApplication<TContext> application, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => _options.UrlPrefixes.ClearAsync();

        public void Dispose()
        {
        }
    }

    /// <summary>A relay connection string read for an agent: a long-lived token for its endpoint and the certificate to trust.</summary>
    public class CustomHybridRelayConnection
    {
        readonly RelayConnectionStringBuilder _builder;

        public CustomHybridRelayConnection(string connectionString)
        {
            _builder = new RelayConnectionStringBuilder(connectionString);
            foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.StartsWith(nameof(TrustedCertSHA256) + "=", StringComparison.OrdinalIgnoreCase))
                {
                    TrustedCertSHA256 = part.Substring(nameof(TrustedCertSHA256).Length + 1).Trim();
                }
            }
        }

        public Uri Address => new Uri(_builder.Endpoint, _builder.EntityPath ?? string.Empty);

        public string TrustedCertSHA256 { get; }

        public string GetToken(TimeSpan validFor) =>
            TokenProvider.CreateSharedAccessSignatureTokenProvider(_builder.SharedAccessKeyName, _builder.SharedAccessKey)
                .GetTokenAsync(Address.AbsoluteUri, validFor).GetAwaiter().GetResult().TokenString;
    }

    /// <summary>An Azure relay connection string read for an agent: tokens for an audience, signed with its key.</summary>
    public class AzureHybridRelayConnection
    {
        readonly RelayConnectionStringBuilder _builder;

        public AzureHybridRelayConnection(string connectionString)
        {
            _builder = new RelayConnectionStringBuilder(connectionString);
        }

        public Task<SecurityToken> GetTokenAsync(string audience, TimeSpan validFor) =>
            TokenProvider.CreateSharedAccessSignatureTokenProvider(_builder.SharedAccessKeyName, _builder.SharedAccessKey)
                .GetTokenAsync(audience, validFor);
    }
}
