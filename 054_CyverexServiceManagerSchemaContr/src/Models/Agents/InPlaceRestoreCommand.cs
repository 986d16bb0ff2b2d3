/*
 * Describes an agent command that restores a domain controller in place from a backup, sent to a
 * forest agent. Each member reads and writes its value through the inherited GetMember/SetMember
 * accessors. backupPath is marked Required, and passphrase is marked Encrypted.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Restore DC from backup")]
    public class inPlaceRestoreCommand : forestAgentCommand
    {
        public inPlaceRestoreCommand()
        {
            // The type identifier and command name are set on every new instance before any member
            // is assigned.
            objectType = "cyverex.graph.inPlaceRestoreCommand";
            name = "InPlaceRestore";
        }

        [Required]
        public string? backupPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// These are further backup locations that can be given alongside backupPath.
        /// </summary>
        public string[]? alternateBackupPath
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        /// <summary>
        /// The passphrase is marked Encrypted, like the password members on other commands.
        /// </summary>
        [Encrypted]
        public string? passphrase
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? installationMediaPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
