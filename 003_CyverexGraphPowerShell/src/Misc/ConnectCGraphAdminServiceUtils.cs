/*
 * Turns user input (nothing, a host, host:port, or a full URL) into an OpenID Connect discovery
 * URL. BuildDiscoveryUrl targets the /oauth2/v2.0 discovery path and adds port 7801 when no port
 * is given. BuildSsoDiscoveryUrl targets the /daltator/auth namespace and never adds a port. Both
 * use the local machine's DNS name when no host is supplied. An input that is already a full URL
 * is parsed by Uri, and BuildDiscoveryUrl adds no discovery path to it.
 */
using System;

namespace Cyverex.Graph.PowerShell.Misc
{
    internal static class ConnectCGraphAdminServiceUtils
    {
        internal static Uri BuildDiscoveryUrl(string userInput)
        {
            Uri url = null;
            // This variable is also the TryParse output. A parsed port overwrites it, and a failed
            // parse resets it to 0.
            int defaultPort = 7801; // default discovery port

            if (userInput != null)
            {
                if (userInput.StartsWith("https://") || userInput.StartsWith("http://"))
                {
                    url = new Uri(userInput);
                }
                else
                {
                    // RemoveEmptyEntries drops empty pieces, so "srv:" yields a single item and is
                    // treated as a plain host.
                    var items = userInput.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    // More than one colon, such as in "h:1:2" or an IPv6 literal, is rejected with
                    // an InvalidOperationException that has no message.
                    if (items.Length > 2)
                    {
                        throw new InvalidOperationException();
                    }

                    if (items.Length == 2)
                    {
                        if (int.TryParse(items[1], out defaultPort))
                        {
                            url = new Uri(string.Format("https://{0}:{1}/oauth2/v2.0/.well-known/openid-configuration", items[0], defaultPort));
                        }
                        else
                        {
                            url = new Uri("https://" + items[0] + ":" + items[1] + "/oauth2/v2.0/.well-known/openid-configuration");
                        }
                    }
                    else
                    {
                        if (items[0].IndexOf('/') >= 0)
                        {
                            url = new Uri("https://" + items[0] + "/oauth2/v2.0/.well-known/openid-configuration");
                        }
                        else
                        {
                            url = new Uri(string.Format("https://{0}:{1}/oauth2/v2.0/.well-known/openid-configuration", items[0], defaultPort));
                        }
                    }
                }
            }
            else
            {
                url = new Uri(string.Format("https://{0}:{1}/oauth2/v2.0/.well-known/openid-configuration", ResolveLocalDnsName(), defaultPort));
            }

            return url;
        }

        /// <summary>
        /// Builds a discovery URL for the Cyverex auth namespace at
        /// <c>/daltator/auth/.well-known/openid-configuration</c>.
        /// Accepts:
        ///   null          → https://{localdns}/daltator/auth/.well-known/openid-configuration
        ///   "host"        → https://{host}/daltator/auth/.well-known/openid-configuration
        ///   "host:443"    → https://{host}/daltator/auth/.well-known/openid-configuration
        ///   "https://h/…" → used as-is (can target any issuer for multi-tenant scenarios).
        /// </summary>
        internal static Uri BuildSsoDiscoveryUrl(string userInput)
        {
            string rawUrl;

            // Unlike BuildDiscoveryUrl, an empty string here also falls back to the local DNS
            // name.
            if (string.IsNullOrEmpty(userInput))
            {
                rawUrl = "https://" + ResolveLocalDnsName() + "/daltator/auth";
            }
            else if (userInput.StartsWith("https://") || userInput.StartsWith("http://"))
            {
                rawUrl = userInput;
                // Ensure the /daltator/auth suffix is present exactly once.
                if (rawUrl.IndexOf("/daltator/auth", System.StringComparison.OrdinalIgnoreCase) < 0)
                    rawUrl = rawUrl.TrimEnd('/') + "/daltator/auth";
            }
            else
            {
                // Plain host or host:port.
                rawUrl = "https://" + userInput + "/daltator/auth";
            }

            return rawUrl.IndexOf("/.well-known/openid-configuration", System.StringComparison.OrdinalIgnoreCase) >= 0
                ? new Uri(rawUrl)
                : new Uri(rawUrl.TrimEnd('/') + "/.well-known/openid-configuration");
        }

        /// <summary>
        /// Resolves "localhost" through DNS and returns that entry's host name. If the lookup
        /// throws, it logs a warning and returns the local machine's host name instead.
        /// </summary>
        private static string ResolveLocalDnsName()
        {
            try
            {
                return System.Net.Dns.GetHostEntry("localhost").HostName;
            }
            catch (Exception ex1)
            {
                Common.Diagnostics.Log.TraceWarning("Failed1: {0}", ex1);
            }

            return System.Net.Dns.GetHostName();
        }
    }
}
