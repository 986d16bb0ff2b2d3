/*
 * Command carrying the settings for promoting a machine to a domain controller, named InstallDC.
 * Only dnsDomainName is marked Required. The paths, site, replication source and admin account are
 * optional strings, the two passwords carry the Encrypted marker, and the four switches are bool?.
 * installControllerIfmCommand derives from this class, and its own constructor runs after this
 * one, so it overwrites objectType and name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Install Domain Controller")]
    public class installControllerCommand : forestAgentCommand
    {
        public installControllerCommand()
        {
            objectType = "cyverex.graph.installControllerCommand";
            name = "InstallDC";
        }

        [Required]
        public string? dnsDomainName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// The database, log and sysvol target paths are independent optional strings, and any of
        /// them may be null.
        /// </summary>
        public string? targetDBDirPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? targetLogDirPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? targetSysvolPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        [Encrypted]
        public string? dSRMPassword
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? siteName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// installDns, globalCatalog, skipChecks and readOnlyReplica are nullable, so each has
        /// three states: true, false, and null for not set on the command.
        /// </summary>
        public bool? installDns
        {
            get => GetMember<bool?>();
            set => SetMember(value);
        }
        public bool? globalCatalog
        {
            get => GetMember<bool?>();
            set => SetMember(value);
        }
        public bool? skipChecks
        {
            get => GetMember<bool?>();
            set => SetMember(value);
        }
        public bool? readOnlyReplica
        {
            get => GetMember<bool?>();
            set => SetMember(value);
        }
        public string? replicationSourceDC
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// adminUserName and adminUserPassword are separate optional properties, and only the
        /// password is marked Encrypted.
        /// </summary>
        public string? adminUserName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        [Encrypted]
        public string? adminUserPassword
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
