/*
 * Resolves host names through the system DNS resolver and reshapes the results for callers.
 * ResolveAsync is the single lookup point: any failure becomes a logged warning and an empty
 * array. Both other public methods build on it, so they never see a resolver exception.
 * ResolveToAddressTypesAsync filters and formats addresses by a flag set, and ResolveUncUriAsync
 * rewrites a UNC path into one path per resolved address.
 */
namespace Cyverex.ServiceManager.Service;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System.Net;
using System.Net.Sockets;

public class DnsClientService : IDnsClientService
{
    private readonly ILog logger;

    public DnsClientService(ILog logger)
    {
        this.logger = logger;
    }

    public async Task<IPAddress[]> ResolveAsync(string name)
    {
        try
        {
            return await Dns.GetHostAddressesAsync(name);
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Unable to resolve name {name}", ex);
        }

        return Array.Empty<IPAddress>();
    }
    
    /// <summary>
    /// IPv4 addresses are ordered before all others, and because OrderBy is stable the resolver's
    /// order is kept within each family. One IPv6 address can yield two strings when both V6 and
    /// V6Literal are set.
    /// </summary>
    public async Task<string[]> ResolveToAddressTypesAsync(string name, ipAddressType type)
    {            
        try
        {
            return (await this.ResolveAsync(name))
                .OrderBy(ip => ip.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .SelectMany(ip => TransformToString(ip, type))
                .Where(x => !string.IsNullOrEmpty(x))
                .ToArray();
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Unable to resolve name {name}", ex);
        }

        return Array.Empty<string>();
    }

    private static IEnumerable<string> TransformToString(IPAddress ip, ipAddressType type)
    {            
        if (ip.AddressFamily == AddressFamily.InterNetwork && (type & ipAddressType.V4) != 0)
        {
            yield return ip.ToString();
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if ((type & ipAddressType.V6) != 0)
            {
                yield return ip.ToString();
            }
            if ((type & ipAddressType.V6Literal) != 0)
            {
                // Example: fe80::1%4 becomes fe80--1s4.ipv6-literal.net, a name form that contains
                // no colons or percent sign.
                yield return ip.ToString().Replace(':', '-').Replace('%', 's') + ".ipv6-literal.net";
            }
        }            
    }
    
    public async Task<string[]> ResolveUncUriAsync(string uri)
    {
        if(Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.IsUnc)
        {
            return (await this.ResolveAsync(parsed.DnsSafeHost))
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Select(ip => new UriBuilder(parsed) {Host = ip.AddressFamily == AddressFamily.InterNetworkV6 ? $"{ip.ToString().Replace(':', '-').Replace('%', 's')}.ipv6-literal.net" : ip.ToString()}.Uri.LocalPath)
                .ToArray();
        }

        return Array.Empty<string>();
    }
}
