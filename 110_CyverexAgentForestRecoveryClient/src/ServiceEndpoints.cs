/*
 * Chooses which service URL the agent talks to, and rewrites host names into IP addresses using
 * DNS servers taken from the configuration. The candidate list holds the primary endpoint, any
 * secondary endpoints and, for each of them, copies with the host replaced by every resolved
 * address. GetEndpointAsync probes the candidates and caches the first one that answers, and
 * CreateRequestAsync builds requests on that URL. Discovery and reset share one semaphore, and
 * ResetAsync clears both caches so the next call resolves and probes again. Every request carries
 * a Host header with the primary host name, so a server reached by IP address still sees that
 * name.
 */
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Flurl;
using Flurl.Http;
using log4net;
using System.Net;
using System.Net.Sockets;

namespace Cyverex.Agent.ForestRecovery.Client
{
    public class ServiceEndpoints : IServiceEndpoints
    {
        private readonly ILog log;
        /// <summary>
        /// Lets only one caller at a time run discovery or reset.
        /// </summary>
        private readonly SemaphoreSlim locker = new(1, 1);
        private readonly IAgentConfiguration agentConfiguration;
        
        /// <summary>
        /// URL that last answered the probe; it is read without the lock on the fast path and stays
        /// null until a probe succeeds or after a reset.
        /// </summary>
        private string? lastSelectedUrl;
        /// <summary>
        /// Configured URLs in order: the primary endpoint first, then the secondary ones.
        /// </summary>
        private List<string> serviceUrls = new();
        /// <summary>
        /// Cached candidate list, kept only when every attempted name resolution found addresses.
        /// </summary>
        private IEnumerable<string>? resolvedUrls = null;

        public ServiceEndpoints(
            ILog log,
            IAgentConfiguration agentConfiguration)
        {
            this.log = log;
            this.agentConfiguration = agentConfiguration;

            this.serviceUrls.Add(agentConfiguration.Endpoint);
            if (agentConfiguration.SecondaryEndpoints?.Any() is true)
                this.serviceUrls.AddRange(agentConfiguration.SecondaryEndpoints);

            // An endpoint that is not an absolute URI leaves the host name empty, and that empty
            // value then goes into the Host header of every request.
            this.PrimaryServiceHostName = Uri.TryCreate(agentConfiguration.Endpoint, UriKind.Absolute, out Uri? endpoint)
                ? endpoint.DnsSafeHost
                : string.Empty;

            // The agent counts as relayed when the configuration says so or when the primary host
            // ends in the servicebus.windows.net suffix.
            this.IsRelayed = this.agentConfiguration.Relayed
                || (this.PrimaryServiceHostName?.EndsWith("servicebus.windows.net", StringComparison.OrdinalIgnoreCase) is true);
        }

        public bool IsRelayed { get; }
        public string PrimaryServiceHostName { get; }

        public async Task<IFlurlRequest> CreateRequestAsync(Url relative)
        {
            string basePath = await GetEndpointAsync();
            return GetAbsoluteUrlRequest(Url.Combine(basePath, relative.ToString()));
        }

        public async Task<string?> GetEndpointAsync()
        {
            // Fast path: once a URL is chosen, callers get it without waiting on the semaphore.
            string? url = lastSelectedUrl;
            if (!string.IsNullOrEmpty(url))
            {
                return url;
            }

            try
            {
                await locker.WaitAsync();

                // Checked again under the lock because another caller may have finished discovery
                // while this one waited; this return still passes through finally, which releases
                // the lock.
                if (!string.IsNullOrEmpty(lastSelectedUrl))
                {
                    return lastSelectedUrl;
                }

                var endpoints = await GetServiceUrlsAsync();

                foreach (var endpointUrl in endpoints)
                {
                    try
                    {
                        log.Info($"Endpoints: Probing url {endpointUrl}");
                        // A candidate counts as alive when a GET on its v0 path returns and parses
                        // as JSON; any exception, such as an HTTP error status or a timeout, moves
                        // on to the next candidate.
                        await GetAbsoluteUrlRequest(
                            Url.Combine(endpointUrl, "v0"))
                            .GetJsonAsync();

                        // The first URL that responds is cached, and the remaining candidates are
                        // not tried.
                        this.lastSelectedUrl = endpointUrl;
                        break;
                    }
                    catch (Exception ex)
                    {
                        log.Warn($"Endpoints: No response from url {endpointUrl} Reason: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("Failed to discover service endpoint", ex);
            }
            finally
            {
                locker.Release();
            }

            // When no candidate answers, the first configured URL is returned without being
            // cached, so the next call probes again.
            return this.lastSelectedUrl ?? this.serviceUrls?.FirstOrDefault();
        }

        /// <summary>
        /// Clears the chosen URL and the cached candidate list under the lock; the next
        /// GetEndpointAsync resolves names and probes again.
        /// </summary>
        public async Task ResetAsync()
        {
            log.Warn("Endpoints: Resetting");
            await locker.WaitAsync();
            lastSelectedUrl = null;
            resolvedUrls = null;
            locker.Release();
        }

        public async Task<IEnumerable<string>> ResolveUrisAsync(IEnumerable<string> source)
        {
            if (source?.Any() is not true)
                return Array.Empty<string>();

            var lookupers = await this.agentConfiguration.GetDnsServersAsync();
            if (!lookupers.Any())
                return source;

            var result = new List<string>(source);
            foreach (var url in source)
            {
                try
                {
                    var resolved = await ResolveUriHostAsync(url, lookupers);
                    if (resolved.Attempted && resolved.Resolved?.Any() is true)
                        result.AddRange(resolved.Resolved);
                }
                catch (Exception ex)
                {
                    // A failing URL is logged and skipped, and the other URLs still resolve.
                    log.Warn($"Endpoints: Failed to process {url}", ex);
                }
            }
            return result
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Works like ResolveUrisAsync but on bare host names: the result lists the given names
        /// followed by their resolved addresses, with IPv6 addresses in plain text form.
        /// </summary>
        public async Task<IEnumerable<string>> ResolveHostsAsync(IEnumerable<string> source)
        {
            if (source?.Any() is not true)
                return Array.Empty<string>();

            var lookupers = await this.agentConfiguration.GetDnsServersAsync();
            if (!lookupers.Any())
                return source;

            var result = new List<string>(source);
            foreach (var host in source)
            {
                try
                {
                    var resolved = await ResolveHostAsync(host, lookupers, false);
                    if (resolved.Attempted && resolved.Resolved?.Any() is true)
                        result.AddRange(resolved.Resolved);
                }
                catch (Exception ex)
                {
                    log.Warn($"Endpoints: Failed to process {host}", ex);
                }
            }
            return result
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Builds a request that follows redirects and adds any configured extra headers, then sets
        /// Host to the primary host name last so it replaces any Host taken from the extra headers.
        /// </summary>
        private IFlurlRequest GetAbsoluteUrlRequest(Url absoluteUrl)
        {
            var requestBuilder = absoluteUrl.WithAutoRedirect(true);
            if (this.agentConfiguration.AdditionalHeaders?.Count > 0)
            {
                requestBuilder = requestBuilder.WithHeaders(this.agentConfiguration.AdditionalHeaders);
            }

            return requestBuilder.WithHeader("Host", this.PrimaryServiceHostName);
        }

        /// <summary>
        /// Builds the candidate set from the configured URLs and their IP-substituted copies. The
        /// set is cached only when every attempted resolution found at least one address, so a name
        /// that failed is retried on the next discovery. Entries that were not attempted, such as
        /// IP literals, loopback and unparsable URLs, do not prevent caching, and without DNS
        /// servers the set is just the configured URLs.
        /// </summary>
        private async Task<IEnumerable<string>> GetServiceUrlsAsync()
        {
            // An empty cache is treated the same as no cache.
            if (resolvedUrls?.Any() is true)
                return resolvedUrls;

            bool allResoved = true;
            var result = new HashSet<string>(this.serviceUrls);
            var lookupers = await this.agentConfiguration.GetDnsServersAsync();

            if (lookupers.Any())
            {
                foreach (var url in this.serviceUrls)
                {
                    try
                    {
                        var resolved = await ResolveUriHostAsync(url, lookupers);
                        // Nothing was resolved for this URL, so it has no effect on caching.
                        if (!resolved.Attempted)
                            continue;

                        if (resolved.Resolved?.Any() is not true)
                        {
                            allResoved = false;
                            continue;
                        }

                        result.UnionWith(resolved.Resolved);
                    }
                    catch (Exception ex)
                    {
                        // An exception here is logged and leaves the caching flag as it was.
                        log.Warn($"Endpoints: Failed to process {url}", ex);
                    }
                }
            }

            log.Info($"Endpoints: Service endpoints collected. All resolved: {allResoved} Urls: {string.Join(", ", result)}");

            if (allResoved is true)
            {
                resolvedUrls = result;
            }

            return result;
        }

        private async Task<ResolveResult> ResolveUriHostAsync(string url, IEnumerable<IPAddress> dnsServers)
        {
            var result = new ResolveResult { Attempted = false, Resolved = null };
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? parsedUrl))
                return result;

            if (parsedUrl.IsLoopback)
                return result;

            if (parsedUrl.IsUnc && parsedUrl.Host.EndsWith(".ipv6-literal.net", StringComparison.OrdinalIgnoreCase))
                return result;

            result = await ResolveHostAsync(parsedUrl.DnsSafeHost, dnsServers, parsedUrl.IsUnc is true);
            result.Resolved = result.Resolved
                ?.Select(x => new UriBuilder(parsedUrl) { Host = x }.Uri)
                ?.Select(x => parsedUrl.IsUnc ? x.LocalPath : x.ToString())
                ?.ToHashSet();

            return result;
        }

        /// <summary>
        /// Looks up one host name and returns its addresses as strings; an IP literal returns
        /// Attempted false. With ipV6Literal set, each IPv6 address becomes a name in which colons
        /// turn into dashes and the percent sign into s, so fe80::1%4 becomes
        /// fe80--1s4.ipv6-literal.net. A lookup that finds nothing still returns Attempted true
        /// with an empty set, which callers treat as unresolved, while an exception returns
        /// Attempted false.
        /// </summary>
        private async Task<ResolveResult> ResolveHostAsync(string host, IEnumerable<IPAddress> dnsServers, bool ipV6Literal)
        {
            var result = new ResolveResult { Attempted = false, Resolved = null };
            if (IPAddress.TryParse(host, out _))
                return result;

            try
            {
                log.Info($"Endpoints: Processing {host}");
                var resolved = await QueryDnsAsync(host, dnsServers);

                var foundIpAddresses = resolved
                    .Select(ip => ip.AddressFamily == AddressFamily.InterNetworkV6 && ipV6Literal
                        ? $"{ip.ToString().Replace(':', '-').Replace('%', 's')}.ipv6-literal.net"
                        : ip.ToString())
                    .ToHashSet();

                if (foundIpAddresses.Any())
                    log.Info($"Endpoints: uri {host} translated to {string.Join(", ", foundIpAddresses)}");
                else
                    log.Warn($"Endpoints: Unable to translate uri {host}");

                result.Attempted = true;
                result.Resolved = foundIpAddresses;
            }
            catch (Exception ex)
            {
                log.Warn($"Endpoints: Failed to process {host}", ex);
            }

            return result;
        }

        /// <summary>
        /// Combines the answers of every configured DNS server with the system resolver's answer. A
        /// server that fails adds nothing and a failed system lookup is logged, so the result may
        /// be empty but is never null.
        /// </summary>
        private async Task<IEnumerable<IPAddress>> QueryDnsAsync(string hostName, IEnumerable<IPAddress> dnsServers)
        {
            HashSet<IPAddress> resolvedRecords = new HashSet<IPAddress>();

            foreach (var dnsServer in dnsServers)
            {
                var resolveResult = await QueryDnsAsync(hostName, dnsServer);
                if (resolveResult?.Any() is true)
                {
                    resolvedRecords.UnionWith(resolveResult);
                }
            }

            try
            {
                // Only this system lookup can return IPv6 addresses, since each per-server query
                // asks for A records only.
                IPAddress[] ipAddresses = await Dns.GetHostAddressesAsync(hostName);
                log.Info("Endpoints: Resolved addresses with preferred DNS: " + string.Join(", ", ipAddresses));
                if (ipAddresses?.Any() is true)
                {
                    resolvedRecords.UnionWith(ipAddresses);
                }
            }
            catch (Exception ex)
            {
                log.Warn($"Endpoints: Unable to resolve name {hostName} with preferred DNS", ex);
            }

            return resolvedRecords;
        }

        /// <summary>
        /// Asks one DNS server for the host's IPv4 A records and drops any address in the excluded
        /// set. It returns an empty array when the answer has no A records and null when the query
        /// throws.
        /// </summary>
        private async Task<IEnumerable<IPAddress>?> QueryDnsAsync(string hostName, IPAddress dnsServer)
        {
            try
            {
                var excluded = new[] { "127.0.0.200" }
                    .Select(l => IPAddress.TryParse(l, out var ip) ? ip : null)
                    .Where(l => l != null)
                    .ToHashSet();

                log.Info($"Endpoints: Resolving host {hostName} DNS: {dnsServer}");
                var lookup = new DnsClient.LookupClient(new[] { dnsServer });
                var answers = await lookup.QueryAsync(hostName, DnsClient.QueryType.A, DnsClient.QueryClass.IN);
                var records = answers.Answers.ARecords();
                var resolved = records
                    ?.Select(l => l.Address)
                    ?.Where(l => l != null && !excluded.Contains(l))
                    ?.ToArray()
                    ?? Array.Empty<IPAddress>();

                log.Info("Endpoints: Resolved addresses " + string.Join(", ", resolved));

                return resolved;
            }
            catch (Exception ex)
            {
                log.Warn($"Endpoints: Failed to lookup {hostName}. DNS: {dnsServer}", ex);
            }

            return null;
        }

        /// <summary>
        /// Attempted false means the input was not eligible for lookup or the lookup threw;
        /// Attempted true with an empty Resolved means the lookup ran and found nothing.
        /// </summary>
        private class ResolveResult
        {
            internal bool Attempted { get; set; }
            internal IEnumerable<string>? Resolved { get; set; }
        }
    }
}
