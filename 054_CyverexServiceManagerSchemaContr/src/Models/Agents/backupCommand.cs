/*
 * Command for a full backup of a domain controller to a Required path. It takes optional admin
 * credentials, a passphrase and further backup locations. The constructor sets its type tag and
 * command name, replacing the defaults from forestAgentCommand.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Run Full AD DC Backup")]
    public class backupCommand : forestAgentCommand
    {
        public backupCommand()
        {
            objectType = "cyverex.graph.backupCommand";
            name = "BackupFull";
        }

        [Required]
        public string backupPath
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string adminUserName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Both this password and the passphrase below are flagged Encrypted. Neither carries the
        /// Confidential flag.
        /// </summary>
        [Encrypted]
        public string adminUserPassword
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        [Encrypted]
        public string passphrase
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public backupLocation[] backupLocations
        { 
            get { return GetMember<backupLocation[]>(); }
            set { SetMember(value); }
        }
    }
}
