/*
 * Enables the OData count, filter, orderby, expand and select query options on the Web API
 * configuration and caps $top at 20000.
 */
using Cyverex.Api.Graph.Routing;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Dispatcher;

namespace Cyverex.Api.Graph {
    public static class ServiceCollectionExtensions {
        public static void AddGraphServices(this IServiceCollection serviceCollection, HttpConfiguration config) {
            config.Count().Filter().OrderBy().Expand().Select().MaxTop(20000);
        }
    }
}
