/*
 * Defines the configuration for an undelete action, its item type, and a backup download action.
 * Each config constructor stamps the inherited objectType with a fixed type string, so every
 * instance carries its type name from creation. Changing that string changes the identity the
 * instance reports.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    [DisplayName("Undelete")]
    public class undeleteActionConfig : actionConfig
    {
        public undeleteActionConfig()
        {
            objectType = "cyverex.graph.undeleteActionConfig";
        }

        /// <summary>
        /// items is marked Required, and each undeleteActionItem marks its path Required too. These
        /// classes do not check either marker themselves.
        /// </summary>
        [Required]
        public undeleteActionItem[] items
        {
            get { return GetMember<undeleteActionItem[]>("items"); }
            set
            {
                SetMember(value, "items");
            }
        }
    }

    public class undeleteActionItem : GraphObject
    {
        [Required]
        public string path
        {
            get { return GetMember<string>("path"); }
            set
            {
                SetMember(value, "path");
            }
        }

        public bool synchronize
        {
            get { return GetMember<bool>("synchronize"); }
            set
            {
                SetMember(value, "synchronize");
            }
        }

        public string description
        {
            get { return GetMember<string>("description"); }
            set
            {
                SetMember(value, "description");
            }
        }
    }

    /// <summary>
    /// Derives from agentActionConfig rather than actionConfig and refers to the backup set only
    /// through a softLink.
    /// </summary>
    public class backupDownloadActionConfig : agentActionConfig
    {
        public backupDownloadActionConfig()
        {
            objectType = "cyverex.graph.backupDownloadActionConfig";
        }

        public softLink backupSet
        {
            get { return GetMember<softLink>("backupSet"); }
            set
            {
                SetMember(value, "backupSet");
            }
        }
    }
}
