/*
 * Command for verifying forest isolation, identified by the name CheckIsolation. Its three
 * optional string lists carry DNS server addresses, DNS names and NetBIOS names.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Verify Original Action Directory Forest Isolation")]
    public class checkIsolationCommand : forestAgentCommand
    {
        public checkIsolationCommand()
        {
            objectType = "cyverex.graph.checkIsolationCommand";
            name = "CheckIsolation";
        }

        /// <summary>
        /// None of these lists is marked Required, so any of them may be null when the command is
        /// built.
        /// </summary>
        public string[]? dnsServerIPAddresses
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        public string[]? dnsNames
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        public string[]? netbiosNames
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
    }
}
