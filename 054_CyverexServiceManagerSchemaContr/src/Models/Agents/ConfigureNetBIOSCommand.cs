/*
 * Command that switches name-resolution protocols, carrying the name ConfigureNetBIOS and two
 * protocolState settings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Configure NetBIOS")]
    public class configureNetBIOSCommand : forestAgentCommand
    {
        public configureNetBIOSCommand()
        {
            objectType = "cyverex.graph.configureNetBIOSCommand";
            name = "ConfigureNetBIOS";
        }

        /// <summary>
        /// Both settings are nullable, so either can be left null independently of the other.
        /// </summary>
        public protocolState? NetBIOSProtocol
        {
            get => GetMember<protocolState?>();
            set => SetMember(value);
        }
        public protocolState? LLMNRProtocol
        {
            get => GetMember<protocolState?>();
            set => SetMember(value);
        }
    }
}
