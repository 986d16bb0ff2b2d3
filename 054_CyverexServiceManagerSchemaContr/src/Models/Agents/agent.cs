/*
 * Describes a deployed agent as a directory object. It holds the agent's version and install path,
 * its status fields, the secrets and tasks attached to it, and the managed host and backup sets it
 * serves. Four settings objects cover logging, restore, backup and miscellaneous tuning. Every
 * property delegates to GetMember and SetMember instead of a backing field, so the class keeps no
 * state of its own. Some properties carry System or Computed markers, and the rest carry no such
 * marker.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class agent : directoryObject
    {
        public string version
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string installationPath
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Both status and registrationStatus are flagged System, as is heartBeatDateTime.
        /// </summary>
        [System]
        public agentStatus status
        {
            get { return GetMember<agentStatus>(); }
            set { SetMember(value); }
        }

        [System]
        public agentRegistrationStatus registrationStatus
        {
            get { return GetMember<agentRegistrationStatus>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Confidential array of agentSecret entries, each of which holds a key, a salt and a hash
        /// as strings.
        /// </summary>
        [Confidential]
        public agentSecret[] secrets
        {
            get { return GetMember<agentSecret[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// agentTask points back here through its agent object and agentId, so these two types
        /// refer to each other in both directions.
        /// </summary>
        public agentTask[] tasks
        {
            get { return GetMember<agentTask[]>(); }
            set { SetMember(value); }
        }

        public managedHost host
        {
            get { return GetMember<managedHost>(); }
            set { SetMember(value); }
        }

        public backupSet[] backupSets
        {
            get { return GetMember<backupSet[]>(); }
            set { SetMember(value); }
        }

        [Computed]
        public agentLoggingSettings loggingSettings
        {
            get { return GetMember<agentLoggingSettings>(); }
            set { SetMember(value); }
        }

        [System]
        public DateTime heartBeatDateTime
        {
            get { return GetMember<DateTime>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Marked Computed, like loggingSettings and compoundStatus. It is a plain int, so unlike
        /// the int? values in agentMiscSettings it has no null state.
        /// </summary>
        [Computed]
        public int lastRespondPeriod
        {
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }

        [Computed]
        public agentCompoundStatus compoundStatus
        {
            get { return GetMember<agentCompoundStatus>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Also a plain int with no null state. It carries no System or Computed marker, so it sits
        /// with version and the settings objects.
        /// </summary>
        public int unrespondingTimeout
        {
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }

        public agentRestoreSettings restoreSettings
        {
            get { return GetMember<agentRestoreSettings>(); }
            set { SetMember(value); }
        }

        public agentBackupSettings backupSettings
        {
            get { return GetMember<agentBackupSettings>(); }
            set { SetMember(value); }
        }

        public agentMiscSettings miscSettings
        {
            get { return GetMember<agentMiscSettings>(); }
            set { SetMember(value); }
        }
    }
}
