/*
 * Parameterless command whose constructor only sets objectType and the agent name GetHostInfo.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Retrieve Host Information")]
    public class hostInfoCommand : forestAgentCommand
    {
        public hostInfoCommand()
        {
            objectType = "cyverex.graph.hostInfoCommand";
            name = "GetHostInfo";
        }
    }
}
