/*
 * Defines settings for restoring a domain controller, the choices for an authoritative restore and
 * the Active Directory recovery job. Each constructor calls its base and then writes its own type
 * string, so the most derived class decides objectType. Passwords and the passphrase are tagged
 * Encrypted and Confidential, while user names and paths are plain strings.
 */
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    public class alternateRestoreFRDCSettings : restoreFromBackupFRDCSettings
    {
        #region constructors

        public alternateRestoreFRDCSettings() : base() 
        {
            this.objectType = "cyverex.graph.alternateRestoreFRDCSettings";
            // Assigned after the base constructor has run, so restoreToCleanOS replaces any
            // recovery method restoreFromBackupFRDCSettings may have set.
            this.recoveryMethod = controllerRecoveryMethod.restoreToCleanOS;
        }
        #endregion

        #region helper properties

        public string targetHostUserName { get => this.GetMember<string>("targetHostUserName"); set => this.SetMember(value, "targetHostUserName"); }

        [Encrypted, Confidential]
        public string targetHostUserPassword { get => this.GetMember<string>("targetHostUserPassword"); set => this.SetMember(value, "targetHostUserPassword"); }

        [Encrypted, Confidential]
        public string dSRMPassword { get => this.GetMember<string>("dSRMPassword"); set => this.SetMember(value, "dSRMPassword"); }

        public string databasePath { get => this.GetMember<string>("databasePath"); set => this.SetMember(value, "databasePath"); }

        public string logPath { get => this.GetMember<string>("logPath"); set => this.SetMember(value, "logPath"); }

        public string sYSVOLPath { get => this.GetMember<string>("sYSVOLPath"); set => this.SetMember(value, "sYSVOLPath"); }

        [Encrypted, Confidential]
        public string newAdministratorPassword { get => this.GetMember<string>("newAdministratorPassword"); set => this.SetMember(value, "newAdministratorPassword"); }

        public string administratorUserName { get => GetMember<string>("administratorUserName"); set => SetMember(value, "administratorUserName"); }
        #endregion
    }


    /// <summary>
    /// Abstract, so only enabledAuthoritativeRestore or fullAuthoritativeRestore can be created;
    /// its constructor writes a type string that both subclass constructors then overwrite.
    /// </summary>
    public abstract class authoritativeRestoreParameters : GraphObject
    {
        public authoritativeRestoreParameters()
        {
            this.objectType = "cyverex.graph.authoritativeRestoreParameters";
        }

        [System] public string objectType { get => GetMember<string>("objectType"); set => SetMember(value, "objectType"); }
    }

    [DisplayName("Restore the specified container and all children from backup (authoritative restore)")]
    public class enabledAuthoritativeRestore : authoritativeRestoreParameters
    {
        public enabledAuthoritativeRestore() : base()
        {
            this.objectType = "cyverex.graph.enabledAuthoritativeRestore";
        }

        /// <summary>
        /// subtree is the only member that sets this choice apart from fullAuthoritativeRestore,
        /// which keeps versionIncrement alone.
        /// </summary>
        public string[] subtree { get => GetMember<string[]>("subtree"); set => SetMember(value, "subtree"); }

        /// <summary>
        /// The Range bounds are ints although the property is a long, so 0 and negatives fall
        /// outside and the upper bound stops at int.MaxValue; the attribute is checked only where
        /// DataAnnotations validation runs, not when the property is set.
        /// </summary>
        [Range(1, int.MaxValue)]
        public long versionIncrement { get => GetMember<long>("versionIncrement"); set => SetMember(value, "versionIncrement"); }
    }

    [DisplayName("Restore the whole domain from backup (authoritative restore)")]
    public class fullAuthoritativeRestore : authoritativeRestoreParameters
    {
        public fullAuthoritativeRestore() : base()
        {
            this.objectType = "cyverex.graph.fullAuthoritativeRestore";
        }

        [Range(1, int.MaxValue)]
        public long versionIncrement { get => GetMember<long>("versionIncrement"); set => SetMember(value, "versionIncrement"); }
    }

    [DisplayName("Active Directory Recovery Job")]
    public class activeDirectoryRecoveryJob : Models.Jobs.job
    {
        public activeDirectoryRecoveryJob() : base()
        {
            this.objectType = "cyverex.graph.activeDirectoryRecoveryJob";
        }

        /// <summary>
        /// lastVerificationMessages and lastVerificationStatus are System members, while
        /// lastVerificationRecordId, stored alongside them, carries no attribute.
        /// </summary>
        [System] public executionMessage[] lastVerificationMessages { get => GetMember<executionMessage[]>("lastVerificationMessages"); set => SetMember(value, "lastVerificationMessages"); }

        [System] public executionResult lastVerificationStatus { get => GetMember<executionResult>("lastVerificationStatus"); set => SetMember(value, "lastVerificationStatus"); }

        public string lastVerificationRecordId { get => this.GetMember<string>("lastVerificationRecordId"); set => this.SetMember(value, "lastVerificationRecordId"); }

        public string localBackupPath{get => this.GetMember<string>("localBackupPath"); set => this.SetMember(value, "localBackupPath"); }

        public bool backupIntegrityCheck { get => this.GetMember<bool>("backupIntegrityCheck"); set => this.SetMember(value, "backupIntegrityCheck"); }

        /// <summary>
        /// passphrase is tagged Encrypted and Confidential like the restore passwords;
        /// backupIntegrityCheck and localBackupPath carry no attributes.
        /// </summary>
        [Encrypted, Confidential]
        public string passphrase { get => GetMember<string>("passphrase"); set => SetMember(value, "passphrase"); }
    }
}
