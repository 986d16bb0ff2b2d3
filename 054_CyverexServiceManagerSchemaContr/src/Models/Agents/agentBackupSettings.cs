/*
 * Optional tuning values for agent backups: VHDX size and free-space limits, plus retry counts and
 * polling timeouts for VSS and WMI. The constructor tags the object through the SetObjectType
 * extension instead of assigning an objectType property. Each value is an int?, so a setting can
 * be left null rather than read as zero.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class agentBackupSettings : GraphObject
    {
        public agentBackupSettings()
        {
            this.SetObjectType("cyverex.graph.agentBackupSettings");
        }

        /// <summary>
        /// The Mb suffix marks megabytes here and on minVhdxFreeSpaceMb, while
        /// minVhdxFreeSpaceRatio carries no unit suffix.
        /// </summary>
        public int? maxVhdxSizeMb
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? minVhdxFreeSpaceMb
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? minVhdxFreeSpaceRatio
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? vssRertyableErrorAttempts
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? vssRertyableErrorPollingTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? wmiPollingTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? wmiRetryCount
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }
    }
}
