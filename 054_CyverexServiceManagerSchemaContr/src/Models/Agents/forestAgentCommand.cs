/*
 * Concrete base of the forest commands. It sets a default type tag, which subclass constructors
 * then overwrite.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class forestAgentCommand : agentCommand
    {
        public forestAgentCommand()
        {
            objectType = "cyverex.graph.forestAgentCommand";
        }
    }
}
