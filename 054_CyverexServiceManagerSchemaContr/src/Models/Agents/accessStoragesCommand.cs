/*
 * Command that has an agent connect to a set of backup locations. The constructor overwrites the
 * inherited type tag and fixes the command name, and callers supply the locations array, which is
 * marked Required.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{

    [DisplayName("Connect to Backup Locations")]
    public class accessStoragesCommand : forestAgentCommand
    {
        public accessStoragesCommand()
        {
            objectType = "cyverex.graph.accessStoragesCommand";
            name = "AcessBackupStorages";
        }

        [Required]
        public backupLocation[] locations
        {
            get { return GetMember<backupLocation[]>(); }
            set { SetMember(value); }
        }
    }
}
