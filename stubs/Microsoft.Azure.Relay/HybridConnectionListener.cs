// Stand-in for the Microsoft.Azure.Relay package (not served here). The listener reads a relay connection string
// (Endpoint=sb://host/;SharedAccessKeyName=...;SharedAccessKey=...;EntityPath=...), signs shared access tokens with
// its key as the relay does, and opens a web socket to the endpoint it names (a setting that points at this
// machine when run here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Azure.Relay
{
    public class SecurityToken
    {
        public SecurityToken(string tokenString, DateTime expiresAtUtc, string audience)
        {
            TokenString = tokenString;
            ExpiresAtUtc = expiresAtUtc;
            Audience = audience;
        }

        public string TokenString { get; }

        public DateTime ExpiresAtUtc { get; }

        public string Audience { get; }
    }

    public abstract class TokenProvider
    {
        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string key) =>
            new SharedAccessSignatureTokenProvider(keyName, key);

        public abstract Task<SecurityToken> GetTokenAsync(string audience, TimeSpan validFor);
    }

    sealed class SharedAccessSignatureTokenProvider : TokenProvider
    {
        readonly string _keyName;
        readonly string _key;

        public SharedAccessSignatureTokenProvider(string keyName, string key)
        {
            _keyName = keyName;
            _key = key;
        }

        public override Task<SecurityToken> GetTokenAsync(string audience, TimeSpan validFor)
        {
            var expires = DateTime.UtcNow + validFor;
            var expiry = ((long)(expires - DateTime.UnixEpoch).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            var resource = WebUtility.UrlEncode(audience.ToLowerInvariant());
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_key));
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
            var token = $"SharedAccessSignature sr={resource}&sig={WebUtility.UrlEncode(signature)}&se={expiry}&skn={_keyName}";
            return Task.FromResult(new SecurityToken(token, expires, audience));
        }
    }

    public class RelayConnectionStringBuilder
    {
        public RelayConnectionStringBuilder(string connectionString)
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var i = part.IndexOf('=');
                if (i > 0) parts[part.Substring(0, i).Trim()] = part.Substring(i + 1).Trim();
            }

            parts.TryGetValue("Endpoint", out var endpoint);
            Endpoint = new Uri(endpoint ?? throw new ArgumentException("The connection string has no Endpoint.", nameof(connectionString)));
            parts.TryGetValue("EntityPath", out var entityPath);
            parts.TryGetValue("SharedAccessKeyName", out var keyName);
            parts.TryGetValue("SharedAccessKey", out var key);
            EntityPath = entityPath;
            SharedAccessKeyName = keyName;
            SharedAccessKey = key;
        }

        public Uri Endpoint { get; }

        public string EntityPath { get; }

        public string SharedAccessKeyName { get; }

        public string SharedAccessKey { get; }
    }

    public class HybridConnectionListener
    {
        ClientWebSocket _socket;

        public HybridConnectionListener(string connectionString)
        {
            var builder = new RelayConnectionStringBuilder(connectionString);
            Address = new Uri(builder.Endpoint, builder.EntityPath ?? string.Empty);
            TokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(builder.SharedAccessKeyName, builder.SharedAccessKey);
        }

        public Uri Address { get; }

        public TokenProvider TokenProvider { get; }

        public IWebProxy Proxy { get; set; }

        public bool IsOnline => _socket?.State == WebSocketState.Open;

        /// <summary>Connects the control channel: a web socket to the relay endpoint with a fresh token.</summary>
        public async Task OpenAsync(CancellationToken cancellationToken = default)
        {
            var token = await TokenProvider.GetTokenAsync(Address.AbsoluteUri, TimeSpan.FromHours(1));
            var socket = new ClientWebSocket();
            if (Proxy != null) socket.Options.Proxy = Proxy;
            socket.Options.SetRequestHeader("ServiceBusAuthorization", token.TokenString);
            var uri = new UriBuilder(Address) { Scheme = "wss", Port = Address.IsDefaultPort ? -1 : Address.Port };
            uri.Path = "/$hc" + Address.AbsolutePath;
            uri.Query = "sb-hc-action=listen";
            await socket.ConnectAsync(uri.Uri, cancellationToken);
            _socket = socket;
        }

        public async Task CloseAsync(CancellationToken cancellationToken = default)
        {
            var socket = Interlocked.Exchange(ref _socket, null);
            if (socket == null) return;
            if (socket.State == WebSocketState.Open)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
            }
            socket.Dispose();
        }
    }
}
