using System.Linq;
using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using entity = Cyverex.ServiceManager.Schema.Contracts.Models.entity;

namespace Cyverex.ServiceManager.AzureSync.Extensions
{
    /// <summary>
    /// Maps a sync discovery result onto the azureSync server model; its connectors, partitions and
    /// scheduler go through AzureSyncGraphExtension.
    /// </summary>
    internal static class GraphExtension
    {
        public static azureSyncServer Convert(this SyncDiscoveryResult discoveryResult)
        {
            azureSyncServer server = new azureSyncServer();

            ((entity)server).id = discoveryResult.ComputerId;
            server.name = discoveryResult.Server.Host;
            // Connectors are mapped eagerly with ToArray, so the model holds a fixed snapshot. A
            // null Server or Connectors throws here.
            server.connectors = discoveryResult.Server.Connectors.Select(c => c.Convert()).ToArray();

            return server;
        }

        /// <summary>
        /// Id part (the last segment) of the object's path
        /// </summary>
        public static string GetObjectPathId(this Schema.Contracts.Models.GraphObject graph)
        {
            return graph.GetObjectPath()?.Split('/').LastOrDefault();
        }
    }
}
