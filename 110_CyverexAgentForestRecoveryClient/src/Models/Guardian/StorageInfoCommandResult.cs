/*
 * Result carrying one LocalStorageInfo value; the constructor replaces the base type tag with this
 * subtype's tag.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class StorageInfoCommandResult : AgentCommandResult
    {
        public StorageInfoCommandResult()
        {
            this.odataType = "#cyverex.graph.storageInfoCommandResult";
        }

        public LocalStorageInfo storage { get; set; }
    }
}
