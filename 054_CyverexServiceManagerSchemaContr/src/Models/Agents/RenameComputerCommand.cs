/*
 * Command named RenameComputer carrying the new computer name, which is marked Required.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Change Computer Name")]
    public class renameComputerCommand : forestAgentCommand
    {
        public renameComputerCommand()
        {
            objectType = "cyverex.graph.renameComputerCommand";
            name = "RenameComputer";
        }

        /// <summary>
        /// A plain string, and this type applies no format or length rule to it.
        /// </summary>
        [Required]
        public string? computerName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
