/*
 * Backup retention command named DeleteBackups that lists backup IDs and a storage path, both
 * marked Required.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Run Backup Retention")]
    public class removeBackupCommand : forestAgentCommand
    {
        public removeBackupCommand()
        {
            objectType = "cyverex.graph.removeBackupCommand";
            name = "DeleteBackups";
        }

        /// <summary>
        /// backupIds is an array, while backupStoragePath is a single string, so one command can
        /// name many backups but only one storage path.
        /// </summary>
        [Required]
        public string[]? backupIds
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        [Required]
        public string? backupStoragePath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
