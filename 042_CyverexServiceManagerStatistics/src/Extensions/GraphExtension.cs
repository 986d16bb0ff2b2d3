/*
 * Extension reading a GraphObject's "changeType" entry, passing objectChangeType.none to Get as
 * the default.
 */
namespace Cyverex.ServiceManager.Statistics.Extensions
{
    using Schema.Contracts.Models;

    internal static class GraphExtension
    {
        internal static objectChangeType GetChangeType(this GraphObject item)
        {
            return item.Get("changeType", objectChangeType.none);
        }
    }
}
