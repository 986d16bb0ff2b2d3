/*
 * Command named PostBackup carrying a single Required backupPath. The Required marker comes from
 * the Attributes namespace imported here alongside DisplayName.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Run Post-Backup Actions")]
    public class postBackupCommand : forestAgentCommand
    {
        public postBackupCommand()
        {
            objectType = "cyverex.graph.postBackupCommand";
            name = "PostBackup";
        }

        [Required]
        public string? backupPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
