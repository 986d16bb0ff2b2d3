using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Reads that hand on to what the connection already has: the Microsoft 365 identity the console signed in
    /// with, the console's rules cache, one role of the service's roles.
    /// </summary>
    public static class CommunicationMgrExtensions
    {
        public static Ms365Identity GetMs365Identity(this CommunicationMgr cm)
        {
            return cm.AdminPrincipal?.GetMs365Identity();
        }

        /// <summary>The console signed in with a Microsoft 365 account.</summary>
        public static bool IsMs365Principal(this CommunicationMgr cm)
        {
            return cm.GetMs365Identity() != null;
        }

        /// <summary>The console's cache of the service's query rules (RootNode's).</summary>
        public static List<PSQueryPolicyRule> GetAllRulesCache(this CommunicationMgr cm)
        {
            return RootNode.GetAllRulesCache(cm);
        }

        /// <summary>The service's role of that type (the first), or null.</summary>
        public static RoleData GetRole(this CommunicationMgr cm, RoleTypeEnum roleType)
        {
            return cm.GetRoles()?.FirstOrDefault(r => r.RoleType == roleType);
        }
    }
}
