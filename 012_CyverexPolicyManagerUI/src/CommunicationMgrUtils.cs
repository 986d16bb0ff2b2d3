using System.Collections.Generic;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Reads through CommunicationMgr that the console's start and tree share: the group rules (from the tree's
    /// cache) and the signed-in user's access list.
    /// </summary>
    public static class CommunicationMgrUtils
    {
        public static List<PolicyRule> GetGroups(CommunicationMgr cm)
        {
            return RootNode.GetAllGroupsCache(cm);
        }

        public static UserResourcesAccessList GetUserResourcesAccessList(CommunicationMgr cm)
        {
            return cm.GetResourcesAccessList() ?? new UserResourcesAccessList { RoleType = RoleTypeEnum.NoRoles, AllowedExtensions = new List<string>() };
        }
    }
}
