/*
 * Result of a backup copy. It has the same backupSet and compressedMetadata members as
 * backupCommandResult, but its constructor sets its own type tag.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class backupCopyCommandResult : forestAgentCommandResult
    {
        public backupCopyCommandResult()
        {
            objectType = "cyverex.graph.backupCopyCommandResult";
        }

        public backupSetMetadata backupSet
        {
            get { return GetMember<backupSetMetadata>(); }
            set { SetMember(value); }
        }

        public byte[] compressedMetadata
        {
            get { return GetMember<byte[]>(); }
            set { SetMember(value); }
        }
    }
}
