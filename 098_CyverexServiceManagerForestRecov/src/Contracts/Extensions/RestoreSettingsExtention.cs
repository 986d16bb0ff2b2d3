/*
 * Reads network addresses from a domain controller's recovery settings and accepts them only when
 * they parse as IPv4 literals; anything else yields null. The loopback and empty checks build on
 * GetClientDnsIP, so they inherit its IPv4-only filter.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Net;
using System.Net.Sockets;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions
{
    public static class RestoreSettingsExtention
    {
        /// <summary>
        /// Gets the IP address that its current DNS client is pointing to
        /// </summary>
        public static string GetClientDnsIP(this forestRecoveryDCSettings settings)
        {
            if (settings == null)
            {
                return null;
            }
            // A missing setting yields null, and IPAddress.TryParse returns false for null, so the
            // method then returns null.
            var ipString = settings.Get("dNSClientServerAddress", (string)null);
            if (IPAddress.TryParse(ipString, out IPAddress ipAddress))
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    // The original string is returned, not a normalised form, so shorthand such as
                    // "127.1" still parses but keeps its raw text.
                    return ipString;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the IPv4 address that this host is expected to "listen" on
        /// </summary>
        public static string GetTargetHostIP(this forestRecoveryDCSettings settings)
        {
            if (string.IsNullOrEmpty(settings.targetHostName))
            {
                return null;
            }
            // A real host name does not parse as an address, so only a literal IPv4 target gives a
            // value.
            if (IPAddress.TryParse(settings.targetHostName, out IPAddress ipAddress))
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    return settings.targetHostName;
                }
            }

            return null;
        }


        public static bool HasLoopbackClientDnsIP(this forestRecoveryDCSettings settings)
        {
            return settings.GetClientDnsIP()?.Equals("127.0.0.1") ?? false;
        }

        public static bool HasEmptyClientDnsIP(this forestRecoveryDCSettings settings)
        {
            // Also true when the setting is set but is IPv6 or malformed, since the getter returns
            // null for those too.
            return settings.GetClientDnsIP() == null;
        }
    }
}
