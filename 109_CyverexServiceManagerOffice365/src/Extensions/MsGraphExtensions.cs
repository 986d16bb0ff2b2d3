/*
 * Removes a fixed set of response metadata entries from a GraphObject in place and returns the
 * same object, so the call can be chained.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Extensions
{
    internal static class MsGraphExtensions
    {
        static readonly string[] ignoredProps = new[]
        {
            "@odata.context",
            "responseHeaders",
            "statusCode",
        };

        internal static GraphObject Normalize(this GraphObject graphObject)
        {
            // A null object is returned as null without any removal.
            if (graphObject != null)
            {
                foreach (var prop in ignoredProps)
                {
                    graphObject.Remove(prop);
                }
            }

            return graphObject;
        }
    }
}
