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

        public static RestrictionSettings GetDefaultRestrictionSettings()
        {
            return new RestrictionSettings();
        }
    }
}
