/*
 * Command that copies a backup from a source backupLocation to a target one. Neither location is
 * marked Required, and the constructor sets the type tag and command name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Copy Backup")]
    public class backupCopyCommand : forestAgentCommand
    {
        public backupCopyCommand()
        {
            objectType = "cyverex.graph.backupCopyCommand";
            name = "CopyBackup";
        }

        public backupLocation sourceLocation
        {
            get { return GetMember<backupLocation>(); }
            set { SetMember(value); }
        }

        public backupLocation targetLocation
        {
            get { return GetMember<backupLocation>(); }
            set { SetMember(value); }
        }
    }
}
