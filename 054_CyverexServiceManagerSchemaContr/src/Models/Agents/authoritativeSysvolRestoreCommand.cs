/*
 * Command that restores SYSVOL and carries one Required flag saying whether that restore is
 * authoritative. The constructor overwrites the inherited type tag and sets the command name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{

    [DisplayName("Perform SYSVOL Restore")]
    public class authoritativeSysvolRestoreCommand : forestAgentCommand
    {
        public authoritativeSysvolRestoreCommand()
        {
            objectType = "cyverex.graph.authoritativeSysvolRestoreCommand";
            name = "AuthoritativeSysvol";
        }

        [Required]
        public bool isSysvolAuthoritative
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
