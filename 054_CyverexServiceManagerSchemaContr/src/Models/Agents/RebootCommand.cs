/*
 * Parameterless command. Its constructor sets objectType and the agent name RebootAction, which
 * differs from the class name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Reboot Machine")]
    public class rebootCommand : forestAgentCommand
    {
        public rebootCommand()
        {
            objectType = "cyverex.graph.rebootCommand";
            name = "RebootAction";
        }
    }
}
