/*
 * Command named ResetDCPassword, despite its class name, carrying one Encrypted controller
 * password and an array of accountPassword entries.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Reset Computer Account Password")]
    public class resetComputerPasswordCommand : forestAgentCommand
    {
        public resetComputerPasswordCommand()
        {
            objectType = "cyverex.graph.resetComputerPasswordCommand";
            name = "ResetDCPassword";
        }

        [Encrypted]
        public string? controllerPassword
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// otherControllersPasswords is an array of accountPassword objects rather than strings.
        /// </summary>
        public accountPassword[]? otherControllersPasswords
        {
            get => GetMember<accountPassword[]?>();
            set => SetMember(value);
        }
    }
}
