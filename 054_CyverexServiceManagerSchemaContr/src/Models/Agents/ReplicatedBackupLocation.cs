/*
 * Extends backupLocation with two Required string IDs, pairing a source backup ID with a target
 * backup ID. It has no constructor, so it sets no objectType of its own.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class replicatedBackupLocation : backupLocation
    {
        [Required]
        public string? sourceBackupId
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        [Required]
        public string? targetBackupId
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
