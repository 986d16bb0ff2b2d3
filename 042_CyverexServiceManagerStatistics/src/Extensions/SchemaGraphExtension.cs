/*
 * Reads a graph object's "changeType" value, passing the enum default as the fallback.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Statistics.Extensions
{
   internal static class SchemaGraphExtension
   {
      internal static objectChangeType GetChangeType(this GraphObject item) => item.Get("changeType", default(objectChangeType));
   }
}
