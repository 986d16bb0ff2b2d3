/*
 * Resolves host names through System.Net.Dns and rewrites UNC paths so their host part is a
 * literal IPv4 address, yielding one path per address. Resolution failures are logged and turned
 * into an empty result rather than thrown.
 */
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class DnsClientService : IDnsClientService
    {
        private readonly ILog logger;

        public DnsClientService(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Any exception from the lookup, including an unknown host, is logged as a warning and an
        /// empty array is returned, so callers must treat an empty result as unresolved.
        /// </summary>
        public async Task<System.Net.IPAddress[]> ResolveAsync(string name)
        {
            try
            {
                return await System.Net.Dns.GetHostAddressesAsync(name);
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to resolve name " + name, ex);
            }
            return Array.Empty<System.Net.IPAddress>();
        }

        public async Task<string[]> ResolveUncUriAsync(string uri)
        {
            if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.IsUnc)
            {
                // DFS namespace requires accessing share via real hostname even if shortname works fine (refer to https://docs.microsoft.com/en-us/windows/win32/dfs/dfs-and-dns)
                // Therefore, we try to resolve any DNS name and replace it with the matching IPv4 addresses
                // Ipv6 support requires address translation (https://docs.microsoft.com/en-us/troubleshoot/windows-client/networking/ipv6-literal-addresses-in-universal-naming-convention-paths)
                return (await ResolveAsync(parsed.DnsSafeHost)).Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                                                .Select(ip => new UriBuilder(parsed) 
                                                                { 
                                                                    Host = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"{ip.ToString().Replace(':', '-').Replace('%', 's')}.ipv6-literal.net" : ip.ToString()
                                                                }.Uri.LocalPath).ToArray();
            }
            return Array.Empty<string>();
        }
    }
}
