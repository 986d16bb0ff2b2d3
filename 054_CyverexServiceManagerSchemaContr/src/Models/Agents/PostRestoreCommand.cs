/*
 * Parameterless command whose constructor sets objectType and the name PostRestore, shown under
 * the display name Run Cleanup.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Run Cleanup")]
    public class postRestoreCommand : forestAgentCommand
    {
        public postRestoreCommand()
        {
            objectType = "cyverex.graph.postRestoreCommand";
            name = "PostRestore";
        }
    }
}
