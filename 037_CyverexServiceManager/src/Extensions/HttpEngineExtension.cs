/*
 * Picks the web server for the host. It reads appsettings.json and then
 * appsettings.Development.json from the entry assembly's directory, both optional, with the later
 * file overriding the earlier one. EndpointConfiguration's IsHttpSysEnabeld flag then chooses
 * between ConfigureHttpSys and ConfigureKestrel.
 */
using Cyverex.ServiceManager.Service;

using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

using System.IO;
using System.Reflection;

namespace Cyverex.ServiceManager.Extensions
{
    public static class HttpEngineExtension
    {
        public static IWebHostBuilder ConfigureHttpEngine(this IWebHostBuilder hostBuilder)
        {
            // This configuration is built apart from the host's own, so only these two files
            // decide the choice, not environment variables or command-line values.
            var configBuilder = new ConfigurationBuilder()
                                .SetBasePath(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location))
                                .AddJsonFile("appsettings.json", true)
                                .AddJsonFile("appsettings.Development.json", true);

            var config = new EndpointConfiguration(configBuilder.Build());

            if (config.IsHttpSysEnabeld)
                hostBuilder.ConfigureHttpSys();
            else
                hostBuilder.ConfigureKestrel();

            return hostBuilder;
        }

        public const string HttpEngine = "HttpEngine";
        public const string HttpSys = "HttpSys";
    }
}
