/*
 * Parameterless command whose constructor only sets objectType and the name InstallADDSFeature.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Install ADDS feature")]
    public class installADDSFeatureCommand : forestAgentCommand
    {
        public installADDSFeatureCommand()
        {
            objectType = "cyverex.graph.installADDSFeatureCommand";
            name = "InstallADDSFeature";
        }
    }
}
