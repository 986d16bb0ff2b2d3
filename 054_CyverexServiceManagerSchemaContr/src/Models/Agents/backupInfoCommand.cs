/*
 * Command that reads a backup's metadata from a Required path. It takes optional fallback paths, a
 * passphrase flagged Encrypted and Confidential, and a flag to skip the CRC32 check. The
 * constructor sets the type tag and command name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Read Backup Information")]
    public class backupInfoCommand : forestAgentCommand
    {
        public backupInfoCommand()
        {
            objectType = "cyverex.graph.backupInfoCommand";
            name = "GetBackupMetadata";
        }

        [Required]
        public string backupPath
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string[] alternateBackupPath
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        [Encrypted]
        [Confidential]
        public string passphrase
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Plain bool, so it has no null state.
        /// </summary>
        public bool skipCRC32Check
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
