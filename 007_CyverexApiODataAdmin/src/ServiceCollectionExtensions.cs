/*
 * Registers the admin OData route on the Web API configuration, then adds this assembly's public
 * controllers to the service collection. The route is given routing conventions from the service
 * collection if any are registered, and the builder's defaults otherwise.
 */
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Cyverex.Api.OData.Admin
{
    public static class ServiceCollectionExtensions
    {
        public static void AddODataAdminServices(this IServiceCollection serviceCollection, HttpConfiguration config)
        {
            //
            // register CyverexGraph based routes from any source
            //
            var routingConventions = serviceCollection.BuildServiceProvider().GetService<IEnumerable<IODataRoutingConvention>>();
            // The provider is built from the registrations made so far, so conventions added after
            // this call are not used.
            if ((routingConventions != null) && (routingConventions.Any()))
            {
                // Both branches build a new model on each call, under route name Cyverex.Graph and
                // prefix v1.0.
                config.MapODataServiceRoute("Cyverex.Graph", "v1.0", ODataSchemaBuilder.GetModel(), new DefaultODataPathHandler(), routingConventions);
            }
            else
            {
                config.MapODataServiceRoute("Cyverex.Graph", "v1.0", ODataSchemaBuilder.GetModel());
            }

            //
            // register all api controllers
            //
            Type controllerType = typeof(IHttpController);
            // Keeps public concrete types that are not open generics, implement IHttpController
            // and end in Controller in any letter case, so WebQueriesController is kept and
            // WebQueriesHelper is not.
            List<Type> controllerTypes = Assembly.GetExecutingAssembly().GetExportedTypes()
                .Where(z => !z.IsAbstract && !z.IsGenericTypeDefinition)
                .Where(z => controllerType.IsAssignableFrom(z) && z.Name.EndsWith("Controller", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var controller in controllerTypes)
            {
                // Each controller is registered as its own type with scoped lifetime, giving one
                // instance per scope.
                serviceCollection.AddScoped(controller);
            }
        }
    }
}
