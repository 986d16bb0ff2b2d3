/*
 * Switches the host to HTTP.sys and fills its options from the host configuration. The options
 * delegate is registered with dependency injection and runs when HttpSysOptions are resolved. The
 * optional "HttpSysSettings" section sets the I/O and authentication flags, and every endpoint URL
 * from EndpointConfiguration becomes a URL prefix.
 */
using Cyverex.ServiceManager.Service;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Service.Contracts.Settings;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using System;

namespace Cyverex.ServiceManager.Extensions
{
    public static class HttpSysExtension
    {
        public static IWebHostBuilder ConfigureHttpSys(this IWebHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureServices((context, services) =>
                services.Configure<HttpSysOptions>(options =>
                {
                    var serviceSettings = context.Configuration.GetSection("HttpSysSettings").Get<HttpSysSettings>();

                    if (serviceSettings is not null)
                    {
                        options.AllowSynchronousIO = serviceSettings.AllowSynchronousIO;
                        options.Authentication.AllowAnonymous = serviceSettings.AllowAnonymous;

                        // This Enum.TryParse overload is case-sensitive and accepts one name or a
                        // comma-separated list combined as flags, such as "Negotiate, NTLM". A
                        // value that does not parse leaves the default schemes in place.
                        if (serviceSettings.AuthenticationSchemes is not null
                            && Enum.TryParse(typeof(AuthenticationSchemes), serviceSettings.AuthenticationSchemes, out var result))
                            options.Authentication.Schemes = (AuthenticationSchemes)result;
                    }

                    var config = new EndpointConfiguration(context.Configuration);

                    foreach (EndpointConfig endpoint in config.Endpoints)
                    {
                        options.UrlPrefixes.Add(endpoint.Url);
                    }
                })
            );

            // The empty delegate is enough because the options configured above are applied
            // through the options system.
            return hostBuilder.UseHttpSys(options => { });
        }
    }
}
