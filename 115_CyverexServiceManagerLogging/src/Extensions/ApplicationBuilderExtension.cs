/*
 * Wires logging into an ASP.NET Core host. ConfigureCoreLogging configures log4net and registers
 * it, writes the crash-dump registry values, and adds the console, message and event log
 * singletons. It then hands framework logging to CoreLoggerProvider. UseContextLogging adds
 * RequestContextMiddleware to the request pipeline.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Cyverex.ServiceManager.Logging.Extensions
{
    public static class ApplicationBuilderExtension
    {
        /// <summary>
        /// Returns the builder unchanged and adds no middleware.
        /// </summary>
        public static IApplicationBuilder UseLoggingServices(this IApplicationBuilder appBuilder)
        {            
            return appBuilder;
        }

        public static IApplicationBuilder UseContextLogging(this IApplicationBuilder app)
        {
            return app.UseMiddleware<RequestContextMiddleware>();                        
        }

        public static IWebHostBuilder ConfigureCoreLogging(this IWebHostBuilder hostBuilder)
        {
            return hostBuilder
                .ConfigureServices((ctx, services) => services.AddLog4Net(ctx.Configuration))
                .ConfigureServices((ctx, services) => ctx.Configuration.ConfigureErrorReporting())
                .ConfigureServices((ctx, services) => services.AddSingleton<IConsoleLog, ConsoleLog>())
                .ConfigureServices((ctx, services) => services.AddSingleton<IMessageLogger, MessageLogger>())
                .ConfigureServices((ctx, services) => services.AddSingleton<IEventLog, EventLog>())
                .ConfigureLogging(logging =>
                {
                    // Clearing first means framework log output goes only to CoreLoggerProvider,
                    // not to providers the host added earlier.
                    logging.ClearProviders();
                    logging.AddProvider(new CoreLoggerProvider());
                });
        }
    }
}
