/*
 * Resolves a name to IP addresses asynchronously, taking any number of DNS server strings.
 */
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    public interface IDnsClientService
    {
        Task<IPAddress[]> ResolveAsync(string name, params string[] dnsServers);
    }
}
