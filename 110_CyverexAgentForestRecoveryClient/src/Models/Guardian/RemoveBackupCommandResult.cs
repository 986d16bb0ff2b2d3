/*
 * Result reporting local storage information; it has the same payload as the storage info result
 * but a different type tag.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class RemoveBackupCommandResult : AgentCommandResult
    {
        public RemoveBackupCommandResult()
        {
            this.odataType = "#cyverex.graph.removeBackupCommandResult";
        }

        public LocalStorageInfo storage { get; set; }
    }
}
