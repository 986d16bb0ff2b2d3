/*
 * Resolves a host name to IP addresses by running a Resolve-DnsName PowerShell command through the
 * injected engine and parsing the IP4Address and IP6Address values in its output. The name and any
 * DNS servers are embedded as single-quoted PowerShell literals, and IPv4 results are placed ahead
 * of the others.
 */
namespace Cyverex.Agent.ForestRecovery.Storage
{
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    using log4net;

    using Cyverex.Agent.ForestRecovery.Common.Contracts;

    public class DnsClientService : IDnsClientService
    {
        private readonly ILog _log;
        private readonly IPowerShellEngine _powerShell;

        public DnsClientService(ILog log, IPowerShellEngine powerShell)
        {
            _log = log;
            _powerShell = powerShell;
        }

        public async Task<IPAddress[]> ResolveAsync(string name, params string[] dnsServers)
        {
            var script = $"Resolve-DnsName {QuoteLiteral(name)}";
            if (dnsServers?.Length > 0)
            {
                script = $"{script} -Server {string.Join(",", dnsServers.Select(QuoteLiteral))}";
            }

            var result = await _powerShell.ExecuteScriptAsync(script);
            // IPv4 addresses get sort key 0 and all others get 1. LINQ OrderBy is stable, so the
            // order returned by the command is kept within each group.
            return _powerShell.GetArray(result, "IP4Address", "IP6Address").Select(ip => IPAddress.Parse(ip.ToString())).OrderBy(ip => ip.AddressFamily != AddressFamily.InterNetwork ? 1 : 0).ToArray();
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles every ASCII or typographic single quote,
        /// because PowerShell treats all of them as quote characters. For example, O'Neil becomes
        /// 'O''Neil', and null becomes ''.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            var builder = new StringBuilder("'");
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    builder.Append(c);
                }
                builder.Append(c);
            }
            return builder.Append('\'').ToString();
        }
    }
}
