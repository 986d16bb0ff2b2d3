using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Replication;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The replication node of the settings tree, and the names the replication wizard shows for a
    /// server's role and for the working mode that role stands for.
    /// </summary>
    public class ReplicationItem : LeftTreeItem
    {
        public ReplicationItem(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = "Replication";
        }

        public override string GetLocationPath()
        {
            return "Home > Configuration > Settings > " + ItemName;
        }

        /// <summary>
        /// The two HighAvailability roles share one central database; a standalone server
        /// replicates nothing; every other role replicates in the classic way, each server on its
        /// own SQLite store.
        /// </summary>
        public static ReplicationWorkingModeEnum GetReplicationMode(ReplicationRoleEnum role)
        {
            if (role.IsHighAvailabilityMode())
                return ReplicationWorkingModeEnum.CentrilizedDb;
            if (role == ReplicationRoleEnum.Standalone)
                return ReplicationWorkingModeEnum.Standalone;
            return ReplicationWorkingModeEnum.SQLite;
        }

        /// <summary>The name of the working mode the role stands for.</summary>
        public static string GetReplicatioModeName(ReplicationRoleEnum role)
        {
            switch (GetReplicationMode(role))
            {
                case ReplicationWorkingModeEnum.CentrilizedDb:
                    return "Centralized database";
                case ReplicationWorkingModeEnum.SQLite:
                    return "Classic (SQLite)";
                default:
                    return "Standalone";
            }
        }

        /// <summary>The role's name: a HighAvailability role is named as the publisher or subscriber it is.</summary>
        public static string GetRoleName(ReplicationRoleEnum role)
        {
            switch (role)
            {
                case ReplicationRoleEnum.Publisher:
                case ReplicationRoleEnum.HighAvailabilityPublisher:
                    return Resources.RoleNew_Publisher;
                case ReplicationRoleEnum.Subscriber:
                case ReplicationRoleEnum.HighAvailabilitySubscriber:
                    return Resources.RoleNew_Subscriber;
                default:
                    return role.ToString();
            }
        }
    }
}
