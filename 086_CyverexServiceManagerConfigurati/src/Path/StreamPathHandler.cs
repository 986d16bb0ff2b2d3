using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.ServiceManager.Configuration.Routing.Helpers;

using EnsureThat;

using log4net;

using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// Provides stream path handler.
    /// </summary>
    internal sealed class StreamPathHandler : IODataPathHandler
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// The supported templates.
        /// </summary>
        private readonly HashSet<string> templates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shape matchers used only for implicit routing; the template set above covers explicit
        /// routing.
        /// </summary>
        private readonly List<LongPathParser> longPathParsers = new List<LongPathParser>();

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamPathHandler"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public StreamPathHandler(ILog logger)
        {
            _ = EnsureArg.IsNotNull(logger, nameof(logger));
            this.logger = logger;

            templates.Add("~/entityset/key/$value");
            templates.Add("~/entityset/key/cast/$value");
            templates.Add("~/singleton/navigation/key/$value");
            templates.Add("~/singleton/navigation/key/cast/$value");

            // Singleton paths may nest navigation and key segments in the body and must end with a
            // navigation key and $value.
            longPathParsers.Add(new LongPathParser(new string[] { "~/singleton" }, new string[] { "/navigation/key", "/navigation/key/cast", "/cast/navigation/key", "/navigation/cast", "/navigation" }, new string[] { "/navigation/key/$value", "/navigation/key/cast/$value" }, Array.Empty<string>()));
            // Entity set paths use the default navigation-key body and must end with a key,
            // optionally cast.
            longPathParsers.Add(new LongPathParser(new string[] { "~/entityset" }, new string[] { "/key", "/key/cast" }, Array.Empty<string>()));
        }

        /// <summary>
        /// Gets the path templates.
        /// </summary>
        public IEnumerable<string> PathTemplates => templates;

        /// <summary>
        /// Determines whether the handler can handle the specified OData path. Only for attribute routing.
        /// </summary>
        /// <param name="routeContext">The route context.</param>
        /// <param name="path">The attribute OData path.</param>
        /// <returns>True if the handler can handle the attribute OData path; otherwise false.</returns>
        public bool CanHanldeImplicitly(RouteContext routeContext, Microsoft.AspNet.OData.Routing.ODataPath path)
        {
            _ = EnsureArg.IsNotNull(path, nameof(path));

            // Only paths whose resolved type is a stream are candidates; anything else falls
            // through to other handlers.
            if (path?.EdmType == null || !path.EdmType.IsStream())
                return false;

            // The first parser that recognises the template shape is enough.
            foreach (var longPathParser in longPathParsers)
            {
                if (longPathParser.IsHandle(path.PathTemplate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Selects the action with the specified path.
        /// </summary>
        /// <param name="routeContext">The route context.</param>
        /// <param name="path">The OData path.</param>
        /// <returns>The selected action (e.g. "GetEntityStreamAsync").</returns>
        public string SelectAction(RouteContext routeContext, Microsoft.AspNet.OData.Routing.ODataPath path)
        {
            _ = EnsureArg.IsNotNull(routeContext, nameof(routeContext));
            _ = EnsureArg.IsNotNull(path, nameof(path));

            // Non-stream targets are never routed here, even when the template would match.
            if (!path.EdmType.IsStream())
            {
                return null;
            }

            // Templates outside the fixed set still pass when an "ImplicitRoute" value is in route
            // data, so implicitly accepted long paths reach the action.
            if (!templates.Contains(path.PathTemplate) && !routeContext.RouteData.Values.ContainsKey("ImplicitRoute"))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            string method = routeContext.HttpContext.Request.Method;
            // Only reads of the binary value are mapped; other verbs get no action and a warning.
            if (HttpMethods.IsGet(method))
            {
                return "GetEntityStreamAsync";
            }

            logger.Warn($"{method} is not supported. Path: {path}");

            return null;
        }
    }
}
