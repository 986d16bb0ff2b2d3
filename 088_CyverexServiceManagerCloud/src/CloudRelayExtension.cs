using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Azure.Relay.AspNetCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager
{
    public static class CloudRelayExtension
    {
        /// <summary>
        /// Adds the relay server that listens on the cloud recovery sites' relays; Program adds it beside the
        /// HTTP server through AddServer.
        /// </summary>
        public static IWebHostBuilder UseCloudRelay(this IWebHostBuilder hostBuilder)
        {
            return hostBuilder.ConfigureServices(services =>
            {
                services.AddOptions<CloudRelayOptions>();
                services.AddSingleton<IServer, CloudRelayServer>();
            });
        }

        sealed class CloudRelayServer : AzureRelayServer
        {
            public CloudRelayServer(IOptions<CloudRelayOptions> options) : base(options.Value)
            {
            }
        }
    }
}
