/*
 * Command named ResetAdminPassword carrying the new password and an optional account name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Reset Administrator Account Password")]
    public class resetAdminPasswordCommand : forestAgentCommand
    {
        public resetAdminPasswordCommand()
        {
            objectType = "cyverex.graph.resetAdminPasswordCommand";
            name = "ResetAdminPassword";
        }

        /// <summary>
        /// Only the password carries the Encrypted marker. adminUserName is an ordinary string that
        /// is not marked Required.
        /// </summary>
        [Encrypted]
        public string? newAdminPassword
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? adminUserName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
