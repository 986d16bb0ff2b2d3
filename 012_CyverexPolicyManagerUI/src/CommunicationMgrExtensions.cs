using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// What the connection knows of the signed-in administrator without asking the service: the Microsoft 365
    /// identity the console signed in with, if any.
    /// </summary>
    public static class CommunicationMgrExtensions
    {
        public static Ms365Identity GetMs365Identity(this CommunicationMgr cm)
        {
            return cm.AdminPrincipal?.GetMs365Identity();
        }

        /// <summary>The console signed in with a Microsoft 365 account.</summary>
        public static bool IsMs365Principal(CommunicationMgr cm)
        {
            return cm.GetMs365Identity() != null;
        }
    }
}
