/*
 * Maps an OData route whose per-route container holds the schema's EDM model, a
 * SerializerProvider, shared read and write size quotas, and routing conventions led by
 * ApiRoutingConvention. It then swaps the route the framework added for an ODataRoute built with
 * CustomODataPathRouteConstraint. Services are resolved from serviceProvider before the route is
 * mapped, and the container lambdas capture them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.ServiceManager.Configuration.Routing.Path;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Service.Contracts.Settings;
using Cyverex.ServiceManager.Schema.Contracts;

using log4net;

using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData;
using Microsoft.Extensions.Options;

using Microsoft.OData.Edm;
using Microsoft.Extensions.DependencyInjection;
using EnsureThat;
using Microsoft.AspNet.OData.Formatter.Serialization;

namespace Cyverex.ServiceManager.Configuration.Routing.Extensions
{
    public static class RouteBuilderExtension
    {
        public static ODataRoute CustomMapODataServiceRoute(this IRouteBuilder routeBuilder, IServiceProvider serviceProvider, string routeName, string routePrefix)
        {
            // GetService returns null for an unregistered ISchema, so reading Model then throws;
            // the logger and query factory are passed on even if null.
            var edmModel = serviceProvider.GetService<ISchema>().Model;
            var logger = serviceProvider.GetService<ILog>();
            var queryFactory = serviceProvider.GetService<IQueryFactory>();
            var options = serviceProvider.GetService<IOptions<ODataSettings>>()?.Value;

            // A configured size of zero or less falls back to the default of a new ODataSettings,
            // so both quotas below share one limit.
            long? odataMessageSize = options?.DefaultMaxReadMessageSize;
            if (odataMessageSize <= 0)
                odataMessageSize = new ODataSettings().DefaultMaxReadMessageSize;

            var route = routeBuilder.MapODataServiceRoute(routeName, routePrefix,
                new Action<IContainerBuilder>(builder =>
                {
                    // The model captured above is returned for every resolution within this route.
                    builder.AddService(Microsoft.OData.ServiceLifetime.Singleton, sp => edmModel);
                    // Replaces this route's serializer provider with SerializerProvider.
                    builder.AddService(Microsoft.OData.ServiceLifetime.Singleton, typeof(ODataSerializerProvider), 
                        sp => new SerializerProvider(sp, queryFactory, logger));

                    var messageWriterSettings = new ODataMessageWriterSettings
                    {
                        Validations = ValidationKinds.None,
                        MessageQuotas = new ODataMessageQuotas
                        {
                            MaxReceivedMessageSize = odataMessageSize.Value
                        }
                    };
                    // Registered as a prototype, so each request works on its own copy of these
                    // writer settings.
                    builder.AddServicePrototype(messageWriterSettings);

                    var messageReaderSettings = new ODataMessageReaderSettings
                    {
                        ReadUntypedAsString = false,
                        MessageQuotas = new ODataMessageQuotas
                        {
                            MaxReceivedMessageSize = odataMessageSize.Value
                        }
                    };
                    builder.AddServicePrototype(messageReaderSettings);

                    // ApiRoutingConvention is inserted at index 0 so it is tried before the
                    // default conventions; its logger comes from the application's provider, not
                    // from sp.
                    builder.AddService<IEnumerable<IODataRoutingConvention>>(Microsoft.OData.ServiceLifetime.Singleton, sp =>
                    {
                        var logger = routeBuilder.ServiceProvider.GetService<ILog>();
                        var convention = new ApiRoutingConvention(logger, PathHandlers.GetDefault(logger));
                        
                        var conventions = ODataRoutingConventions.CreateDefault();
                        conventions.Insert(0, convention);


                        return conventions.ToList().AsEnumerable();

                    });
                }));

            // The replacement dispatches to the registered IRouter when there is one, else to the
            // builder's DefaultHandler.
            var oldRouter = routeBuilder.ServiceProvider.GetService<IRouter>();
            var inlineConstraintResolver = routeBuilder.ServiceProvider.GetRequiredService<IInlineConstraintResolver>();

            // Replace ODataRoute
            var odataRoute = new ODataRoute(oldRouter != null ? oldRouter : routeBuilder.DefaultHandler, routeName, routePrefix, new CustomODataPathRouteConstraint(routeName), inlineConstraintResolver);

            // The route added by MapODataServiceRoute is removed, so only the replacement with the
            // same name and prefix stays.
            routeBuilder.Routes.Remove(route);
            routeBuilder.Routes.Add(odataRoute);

            return odataRoute;

        }

    }
}
