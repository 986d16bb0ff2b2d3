/*
 * Describes a "Restore to clean OS" forest agent command, with its backup location, passphrase and
 * domain identity settings. Each property reads and writes its value through GetMember and
 * SetMember, so no backing fields are declared here.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{

    [DisplayName("Restore to clean OS")]
    public class alternateRestoreCommand : forestAgentCommand
    {
        /// <summary>
        /// Each new instance starts with a fixed objectType and name, so setting either later
        /// changes the identity this command carries.
        /// </summary>
        public alternateRestoreCommand()
        {
            objectType = "cyverex.graph.alternateRestoreCommand";
            name = "AlternateRestore";
        }

        /// <summary>
        /// Only backupPath is marked Required; every other setting here may be left unset.
        /// </summary>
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

        /// <summary>
        /// Like the backup passphrase, marked Encrypted and Confidential here.
        /// </summary>
        [Encrypted]
        [Confidential]
        public string passphrase
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string dnsDomainName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string dnsForestName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string netBiosDomainName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string siteName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The domain is identified both by this Guid and by domainSid, which is held as a string.
        /// </summary>
        public Guid domainGuid
        {
            get { return GetMember<Guid>(); }
            set { SetMember(value); }
        }

        public string domainSid
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string dsaDn
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// A plain flag, stored through the same GetMember and SetMember calls as the strings
        /// above.
        /// </summary>
        public bool skipCRC32Check
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
