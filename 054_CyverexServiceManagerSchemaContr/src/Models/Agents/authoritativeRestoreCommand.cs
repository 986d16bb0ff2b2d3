/*
 * Command for an authoritative restore. It takes a Required list of subtree DN strings and a
 * Required version increment. The constructor sets its type tag and command name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{

    [DisplayName("Perform Authoritative Restore")]
    public class authoritativeRestoreCommand : forestAgentCommand
    {
        public authoritativeRestoreCommand()
        {
            objectType = "cyverex.graph.authoritativeRestoreCommand";
            name = "AuthoritativeDSRestore";
        }

        [Required]
        public string[] authoritativeSubtreeDN
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// A long?, so null stays distinct from an increment of zero.
        /// </summary>
        [Required]
        public long? authVersionIncrement
        {
            get { return GetMember<long?>(); }
            set { SetMember(value); }
        }
    }
}
