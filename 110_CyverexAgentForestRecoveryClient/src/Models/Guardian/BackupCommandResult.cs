/*
 * Result carrying the backup set metadata and a compressed metadata byte array, tagged with its
 * own @odata.type in the constructor.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class BackupCommandResult : AgentCommandResult
    {
        public BackupCommandResult()
        {
            this.odataType = "#cyverex.graph.backupCommandResult";
        }
        public BackupSetMetadata backupSet { get; set; }
        public byte[] compressedMetadata { get; set; }
    }
}
