using System.Net;
using System.Net.NetworkInformation;

namespace Cyverex.ServiceManager.Common
{
    /// <summary>
    /// Provides helper methods for DNS-related operations.
    /// </summary>
    public class DnsHelper
    {
        /// <summary>
        /// Retrieves the local hostname, appending the domain if available.
        /// </summary>
        /// <returns>The local hostname, optionally appended with the domain name.</returns>
        public static string GetLocalName()
        {
            // The domain is appended only when the host name does not already end with ".domain",
            // so "srv" in "corp.local" becomes "srv.corp.local" but "srv.corp.local" stays
            // unchanged.
            var name = Dns.GetHostName();
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            // With no domain configured the bare host name is returned.
            if (!string.IsNullOrEmpty(domain))
            {
                domain = "." + domain;
                if (!name.EndsWith(domain))
                {
                    name += domain;
                }
            } 

            return name;
        }
    }
}
