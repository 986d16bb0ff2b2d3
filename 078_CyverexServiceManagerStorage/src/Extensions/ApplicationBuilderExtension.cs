/*
 * Loads the persistent settings once at application startup, inside a short-lived service scope.
 * If loading fails, a warning is logged with the inner exception when there is one, and the
 * exception is rethrown so that startup stops.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    public static class ApplicationBuilderExtension
    {
        public static IApplicationBuilder UseStorageServices(this IApplicationBuilder appBuilder)
        {
            // The scope is disposed right after loading, so scoped services resolved here do not
            // outlive this call.
            using (var svcScope = appBuilder.ApplicationServices.CreateScope())
            {
                var logger = svcScope.ServiceProvider.GetService<ILog>();

                try
                {
                    var cfgSvc = svcScope.ServiceProvider.GetRequiredService<IPersistentSettings>();

                    cfgSvc.Load();
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to initalize a database.", ex.InnerException ?? ex);
                    // Rethrowing keeps the original stack trace, and the pipeline is never built
                    // on top of unloaded settings.
                    throw;
                }
            }

            // Returns the same builder so that the call can be chained.
            return appBuilder;
        }
    }
}
