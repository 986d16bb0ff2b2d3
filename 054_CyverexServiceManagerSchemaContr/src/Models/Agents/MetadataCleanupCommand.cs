/*
 * Command named CleanupMetadata. Its optional removedDCs list has the same name and type as the
 * list on dnsCleanupCommand.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Cleanup Metadata")]
    public class metadataCleanupCommand : forestAgentCommand
    {
        public metadataCleanupCommand()
        {
            objectType = "cyverex.graph.metadataCleanupCommand";
            name = "CleanupMetadata";
        }

        public string[]? removedDCs
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
    }
}
