/*
 * Result type with no properties of its own. Its constructor only sets objectType.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class inPlaceRestoreCommandResult : forestAgentCommandResult
    {
        public inPlaceRestoreCommandResult()
        {
            objectType = "cyverex.graph.inPlaceRestoreCommandResult";
        }
    }
}
