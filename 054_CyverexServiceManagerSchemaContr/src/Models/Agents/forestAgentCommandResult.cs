/*
 * Base for forest command results. Subclass constructors run after this one and replace its type
 * tag.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class forestAgentCommandResult : agentCommandResult
    {
        public forestAgentCommandResult()
        {
            objectType = "cyverex.graph.forestAgentCommandResult";
        }
    }
}
