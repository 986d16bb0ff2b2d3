/*
 * Builds a fully qualified host name from the DNS host name plus the machine's IP domain suffix,
 * falling back to the machine name.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Cyverex.Agent.ForestRecovery.Client
{
  public class SystemEnvironment
  {
    public static string GetHostName()
    {
      var hostName = Dns.GetHostName();
      var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
      if (!string.IsNullOrEmpty(domainName))
      {
        domainName = "." + domainName;
        // Adds the suffix only once, so host.corp.local stays unchanged; the match is
        // case-sensitive.
        if (!hostName.EndsWith(domainName))
        {
          hostName += domainName;
        }
      }

      if (!string.IsNullOrEmpty(hostName))
        return hostName;

      return Environment.MachineName;
    }
  }
}
