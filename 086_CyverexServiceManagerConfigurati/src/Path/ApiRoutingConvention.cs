/*
 * Routes OData requests whose path begins at a singleton to methods of the Api controller. The
 * constructor indexes every handler's exact path templates in a case-insensitive map and keeps the
 * handlers in their given order for implicit matching. SelectAction finds a handler for the path
 * and asks it for a method name. It then returns the Api controller's action descriptors with that
 * method name, storing the first one's MethodInfo in route data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    internal sealed class ApiRoutingConvention : IODataRoutingConvention
    {
        private const string ControllerName = "Api";

        private readonly log4net.ILog logger;

        private readonly List<IODataPathHandler> handlers = new();

        /// <summary>
        /// Dictionary.Add throws when two handlers list the same template, even if it differs only
        /// in case, so templates must be unique across all handlers.
        /// </summary>
        private readonly Dictionary<string, IODataPathHandler> handlersMap = new(StringComparer.OrdinalIgnoreCase);

        public ApiRoutingConvention(log4net.ILog logger, IEnumerable<IODataPathHandler> handlers)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(logger);
            _ = EnsureThat.EnsureArg.IsNotNull(handlers);

            this.logger = logger;

            foreach(var handler in handlers)
            {
                this.handlers.Add(handler);
                foreach(var templ in handler.PathTemplates)
                {
                    this.handlersMap.Add(templ, handler);
                }
            }
        }

        public IEnumerable<ControllerActionDescriptor>? SelectAction(RouteContext routeContext)
        {
            var path = routeContext.HttpContext.ODataFeature().Path;

            // A path that does not start with a singleton segment gets an empty sequence instead
            // of null.
            if (path.Segments.FirstOrDefault() is not Microsoft.OData.UriParser.SingletonSegment)
            {
                return Enumerable.Empty<ControllerActionDescriptor>();
            }

            var availableActions = routeContext.HttpContext.RequestServices.GetRequiredService<IActionDescriptorCollectionProvider>().ActionDescriptors.Items.OfType<ControllerActionDescriptor>().Where(c => c.ControllerName == ControllerName);
            if (availableActions == null)
            {
                logger.Error($"Controller not found: {ControllerName}");
                return null;
            }

            var handler = SelectHanlder(routeContext, path);
            // actionName stays null when no handler is found, or when the handler rejects the
            // template or the HTTP method.
            var actionName = handler?.SelectAction(routeContext, path);

            if (actionName == null)
            {
                logger.Warn($"Unable to match a controller action: {path.PathTemplate}");
            }
            else
            {
                logger.InfoFormat("Selected action: {0}", actionName);
            }

            if (!string.IsNullOrWhiteSpace(actionName))
            {
                // Names are compared ignoring case, so "PATCHEntityAsync" from EntityPathHandler
                // matches a method named PatchEntityAsync. Overloads sharing that name all come
                // back, but only the first one's MethodInfo is stored in route data.
                var actions = availableActions
                    .Where(
                    c => string.Equals(
                        c.MethodInfo.Name,
                        actionName,
                        StringComparison.OrdinalIgnoreCase)).ToArray();

                if (actions.Any())
                {
                    routeContext.RouteData.Values[ODataRouteConstants.MethodInfo] = actions.First().MethodInfo;
                    return actions;
                }
            }

            return null;
        }

        /// <summary>
        /// An exact template match wins. Otherwise handlers are tried in constructor order, and the
        /// first that accepts the path implicitly is used; it also gets the ImplicitRoute marker in
        /// route values, so its SelectAction accepts a template it does not list.
        /// RouteValueDictionary.Add throws if that marker is already present.
        /// </summary>
        private IODataPathHandler? SelectHanlder(RouteContext routeContext, ODataPath path)
        {
            if (handlersMap.TryGetValue(path.PathTemplate, out var handler))
            {
                return handler;
            }

            foreach(var h in handlers)
            {
                if (h.CanHanldeImplicitly(routeContext, path))
                {
                    routeContext.RouteData.Values.Add(RouteConstants.ImplicitRoute, 1);

                    return h;
                }
            }

            return null;
        }
    }
}
