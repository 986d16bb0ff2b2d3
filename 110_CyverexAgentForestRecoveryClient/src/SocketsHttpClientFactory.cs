/*
 * Supplies SocketsHttpHandler instances whose connect step chooses the TCP target itself. A
 * literal IP is dialed directly; otherwise the host and its addresses from the service endpoint
 * resolver are tried one by one, then, when allowed, IPv4 addresses from the management channel,
 * and finally the host name as given. Only the socket target changes, and the request URL and its
 * host stay as they were.
 */
using log4net;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.Agent.ForestRecovery.Client
{
    internal class SocketsHttpClientFactory : ISocketsHttpClientFactory
    {
        private readonly ILog _log;
        private readonly ICommunicationChannel _managementChannel;
        private readonly IServiceEndpoints _serviceEndpoints;

        public SocketsHttpClientFactory(
            IServiceEndpoints serviceEndpoints,
            ICommunicationChannel managementChannel,
            ILog log)
        {
            _log = log;
            _serviceEndpoints = serviceEndpoints;
            _managementChannel = managementChannel;
        }

        /// <summary>
        /// With tryGuardian false, the management channel lookup is skipped and the connection
        /// falls back straight to the host name.
        /// </summary>
        public SocketsHttpHandler Create(bool tryGuardian = true)
        {
            return new SocketsHttpHandler()
            {
                ConnectCallback = (context, cancellationToken) => ConnectCallbackAsync(context, tryGuardian, cancellationToken)
            };
        }

        private async ValueTask<Stream> ConnectCallbackAsync(SocketsHttpConnectionContext context, bool tryGuardian, CancellationToken cancellationToken)
        {
            DnsEndPoint endpoint = context.DnsEndPoint;
            // Errors when connecting to a literal address are not caught here and reach the HTTP
            // client.
            if(IPAddress.TryParse(endpoint.Host, out _))
            {
                // A literal IP Address
                _log.Warn($"Service accessed with IP address: {endpoint.Host}. Nothing to resolve");
                return await TryConnectAsync(endpoint, cancellationToken);
            }

            try
            {

                _log.Debug($"Resolving service endpoint {endpoint.Host}");
                // The resolver returns the host name itself first and then its addresses, or only
                // the name when no DNS servers are configured, so the name is dialed before any
                // IP.
                var resolved = await _serviceEndpoints.ResolveHostsAsync(new[] { endpoint.Host });
                var stream = await FindAccessibleEndpointAsync(resolved.Select(x => new DnsEndPoint(x, endpoint.Port)), cancellationToken);

                if (stream != null)
                    return stream;

                if (tryGuardian)
                {
                    _log.Debug($"Resolve through Guardian");
                    resolved = await _managementChannel.ResolveDnsAsync(endpoint.Host, ipAddressType.V4);
                    stream = await FindAccessibleEndpointAsync(resolved.Select(x => new DnsEndPoint(x, endpoint.Port)), cancellationToken);

                    if (stream != null)
                        return stream;
                }
            }
            catch (Exception ex)
            {
                // An error from the resolver or the management channel ends the search, and
                // control falls through to dialing the host name.
                _log.Warn($"Failed resolving to IP address: {endpoint.Host}", ex);
            }

            _log.Debug($"Not resolved {endpoint.Host}. Use as is");
            // Exceptions from this final attempt go back to the caller.
            return await TryConnectAsync(endpoint, cancellationToken);
        }

        /// <summary>
        /// Opens one TCP connection. On failure the socket is disposed and the exception rethrown;
        /// on success the returned stream owns the socket and closes it when the stream is
        /// disposed.
        /// </summary>
        private async Task<Stream> TryConnectAsync(DnsEndPoint endpoint, CancellationToken cancellationToken)
        {
            Socket? socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
            {
                // Turn off Nagle's algorithm since it degrades performance in most HttpClient scenarios.
                NoDelay = true
            };

            try
            {
                await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the stream of the first endpoint that connects, in the given order, or null when
        /// none connects or the list is empty; each failure is logged at debug level.
        /// </summary>
        private async Task<Stream?> FindAccessibleEndpointAsync(IEnumerable<DnsEndPoint> endpoints, CancellationToken cancellationToken)
        {
            foreach (var endpoint in endpoints)
            {
                try
                {
                    return await TryConnectAsync(endpoint, cancellationToken);
                }
                catch (Exception ex)
                {
                    _log.Debug($"IP endpoint {endpoint.Host} is not accessible. {ex.Message}");
                }
            }
            return null;
        }
    }
}
