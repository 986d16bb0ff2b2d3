/*
 * Holds the route value key that marks a path a handler accepted implicitly.
 */
namespace Cyverex.ServiceManager.Configuration.Routing
{
    internal sealed class RouteConstants
    {
        public const string ImplicitRoute = nameof(ImplicitRoute);
    }
}
