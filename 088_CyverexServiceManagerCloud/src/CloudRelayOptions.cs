using System.Net;
using Microsoft.Azure.Relay.AspNetCore;

namespace Cyverex.ServiceManager
{
    /// <summary>
    /// The relay listeners of the cloud recovery sites: each site's relay connection string is added to
    /// <see cref="AzureRelayOptions.UrlPrefixes" /> when the site is deployed or the service starts, and removed when
    /// the site goes; the network settings set the proxy the listeners connect through.
    /// </summary>
    public class CloudRelayOptions : AzureRelayOptions
    {
        public IWebProxy Proxy
        {
            get => UrlPrefixes.Proxy;
            set => UrlPrefixes.Proxy = value;
        }
    }
}
