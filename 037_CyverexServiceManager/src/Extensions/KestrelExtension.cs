/*
 * Switches the host to Kestrel and binds endpoints and limits from the "Kestrel" section. HTTPS
 * endpoints default to TLS 1.2 and 1.3. Two flags are copied from an optional
 * "KestrelServerOptions" section.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;

using System.Security.Authentication;

namespace Cyverex.ServiceManager.Extensions
{
    public static class KestrelExtension
    {
        public static IWebHostBuilder ConfigureKestrel(this IWebHostBuilder hostBuilder)
        {
            return hostBuilder.UseKestrel((builderContext, options) =>
            {
                options.Configure(builderContext.Configuration.GetSection("Kestrel"));
                options.ConfigureHttpsDefaults(httpsOptions =>
                {
                    httpsOptions.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                });

                // The section is bound into a new KestrelServerOptions object. A section that
                // leaves out a flag therefore copies that new object's default, not the current
                // value.
                var kestrelOptions = builderContext.Configuration.GetSection("KestrelServerOptions").Get<KestrelServerOptions>();
                if (kestrelOptions is not null)
                {
                    options.AddServerHeader = kestrelOptions.AddServerHeader;
                    options.AllowSynchronousIO = kestrelOptions.AllowSynchronousIO;
                }
            });
        }
    }
}
