using System.Collections.Generic;
using Cyverex.PolicyManager.Common.Interfaces;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// What a new restricted group starts with: restriction settings at their contract defaults (non-eligible
    /// members reported only). The product's default notification items, post commands, output variables and
    /// form are not in the sources, so a new restricted group starts without them.
    /// </summary>
    public static class RestrictedGroupDefaultSettings
    {
        public static WorkItemNotificationConfig GetDefaultNotificationSettings()
        {
            return new WorkItemNotificationConfig { Children = new List<WorkItemNotificationItem>() };
        }

        public static List<ExtSetVal> GetDefaultOutputVariables()
        {
            return new List<ExtSetVal>();
        }

        public static List<CmdLetCommand> GetDefaultPostCommands()
        {
            return new List<CmdLetCommand>();
        }

        public static string GetDefaultFormId()
        {
            return null;
        }

        /// <summary>
        /// A restricted group upgraded from a legacy alert gets the output variables, post commands and form a new
        /// one starts with.
        /// </summary>
        public static List<ExtSetVal> GetUpgradeOutputVariables()
        {
            return GetDefaultOutputVariables();
        }

        public static List<CmdLetCommand> GetUpgradePostCommands()
        {
            return GetDefaultPostCommands();
        }

        public static string GetUpgradeFormId()
        {
            return GetDefaultFormId();
        }

        public static RestrictionSettings GetDefaultRestrictionSettings()
        {
            return new RestrictionSettings();
        }
    }
}
