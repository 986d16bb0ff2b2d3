/*
 * Result of a full backup. It returns a backupSetMetadata object and a separate compressedMetadata
 * byte array, and its constructor sets its own type tag.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class backupCommandResult : forestAgentCommandResult
    {
        public backupCommandResult()
        {
            objectType = "cyverex.graph.backupCommandResult";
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
