/*
 * Same shape as the backup result, metadata plus its compressed bytes, but with a distinct
 * @odata.type so the two results can be told apart.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class BackupCopyCommandResult : AgentCommandResult
    {
        public BackupCopyCommandResult()
        {
            this.odataType = "#cyverex.graph.backupCopyCommandResult";
        }
        public BackupSetMetadata backupSet { get; set; }
        public byte[] compressedMetadata { get; set; }
    }
}
