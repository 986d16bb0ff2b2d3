/*
 * Builds the default list of OData path handlers in a fixed order, all sharing one logger.
 */
using System.Collections.Generic;
using log4net;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    internal static class PathHandlers
    {
        /// <summary>
        /// Every call creates eleven fresh handler instances; FunctionPathHandler, for example,
        /// sits after ActionPathHandler and before DynamicPropertyPathHandler in the returned
        /// array.
        /// </summary>
        internal static IEnumerable<IODataPathHandler> GetDefault(ILog log)
        {
            // Order is important when adding templates in order
            return new IODataPathHandler[]
            {
                new EntitySetPathHandler(log),
                new EntityPathHandler(log), // GET ~/entityset/key

                new NavigationPathHandler(log),
                new PropertyPathHandler(log),

                new SingletonPathHandler(log),

                new RefPathHandler(log),

                new ActionPathHandler(log),
                new FunctionPathHandler(log),
                new DynamicPropertyPathHandler(log),
                new StreamPathHandler(log),
                new CountHandler(log),
            };
        }
    }
}
