/*
 * At application startup, stores the resolved ISchema in the static GraphExtension.SchemaInstance,
 * runs the registered schema loader, and returns the same builder for chaining.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Schema.Extensions;

public static class ApplicationBuilderExtension
{
    public static IApplicationBuilder UseSchemaServices(this IApplicationBuilder appBuilder)
    {
        // GetService returns null when ISchema is not registered, and that null is what gets
        // stored.
        GraphExtension.SchemaInstance = appBuilder.ApplicationServices.GetService<ISchema>();
        
        var loader = appBuilder.ApplicationServices.GetService<ISchemaLoader>();
        
        loader!.Load();
        
        return appBuilder;
    }
}
