/*
 * Maps a GET whose path ends in $count over a collection to the CountAsync action. It lists no
 * exact templates, so ApiRoutingConvention reaches it only through CanHanldeImplicitly, which runs
 * the same test that SelectAction repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// count for entity. ( not yet supportred "{entitycollection}/$count({comma-separated-list-of-path-expressions})" )
    /// </summary>
    internal sealed class CountHandler : IODataPathHandler
    {
        public IEnumerable<string> PathTemplates => Array.Empty<string>();

        private readonly log4net.ILog logger;

        public CountHandler(log4net.ILog logger)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(logger);

            this.logger = logger;
        }

        public bool CanHanldeImplicitly(RouteContext routeContext, ODataPath path)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(path);

            return CanHanlde(path);
        }

        public string? SelectAction(RouteContext routeContext, ODataPath path)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(routeContext);
            _ = EnsureThat.EnsureArg.IsNotNull(path);

            if (!CanHanlde(path))
            {
                return null;
            }

            var method = routeContext.HttpContext.Request.Method;
            // Any method other than GET is logged as a warning and yields null.
            if (HttpMethods.IsGet(method))
            {
                return "CountAsync";
            }
            logger.Warn($"{method} is not supported. Path: {path}");

            return null;
        }

        /// <summary>
        /// The last segment must be $count, and the last segment before it that is neither $count
        /// nor a type cast must have a collection EDM type. For ~/singleton/navigation/$count, a
        /// collection-valued navigation passes; for ~/singleton/$count, the singleton's entity type
        /// fails.
        /// </summary>
        private bool CanHanlde(ODataPath path)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(path);

            if (path?.Segments?.LastOrDefault() is not CountSegment)
            {
                return false;
            }

            return path.Segments.LastOrDefault(c => c is not CountSegment && c is not TypeSegment)?.EdmType is IEdmCollectionType;
        }
    }
}
