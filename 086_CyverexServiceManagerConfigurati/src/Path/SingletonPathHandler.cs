using System;
using System.Collections.Generic;

using Cyverex.ServiceManager.Configuration.Routing.Helpers;

using EnsureThat;

using log4net;

using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// Provides singleton handler.
    /// </summary>
    internal sealed class SingletonPathHandler : IODataPathHandler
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
        /// Initializes a new instance of the <see cref="SingletonPathHandler"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public SingletonPathHandler(ILog logger)
        {
            _ = EnsureArg.IsNotNull(logger, nameof(logger));
            this.logger = logger;

            // Matched case-insensitively against the parsed path template; this is the only
            // template handled.
            templates.Add("~/singleton");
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
        public bool CanHanldeImplicitly(RouteContext routeContext, Microsoft.AspNet.OData.Routing.ODataPath path) => false;

        /// <summary>
        /// Selects the action with the specified path.
        /// </summary>
        /// <param name="routeContext">The route context.</param>
        /// <param name="path">The OData path.</param>
        /// <returns>The selected action (e.g. "GETSingletonAsync").</returns>
        public string SelectAction(RouteContext routeContext, Microsoft.AspNet.OData.Routing.ODataPath path)
        {
            _ = EnsureArg.IsNotNull(routeContext, nameof(routeContext));
            _ = EnsureArg.IsNotNull(path, nameof(path));

            // Returning null means this handler does not pick an action, leaving the request to
            // other routing.
            if (!templates.Contains(path.PathTemplate))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            string method = routeContext.HttpContext.Request.Method;
            // Any other verb is refused here with a warning rather than mapped to an action.
            if (!HttpMethods.IsGet(method))
            {
                logger.WarnFormat("GET only allowed for singleton. {0}", method);
                return null;
            }

            // Action name is built from the request verb, so it must match the controller method
            // casing, e.g. "GET" gives "GETSingletonAsync".
            return method + "SingletonAsync";
        }
    }
}
