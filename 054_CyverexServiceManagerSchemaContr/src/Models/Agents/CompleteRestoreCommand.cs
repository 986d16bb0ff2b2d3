/*
 * Parameterless post-restore command. It adds nothing to forestAgentCommand beyond the objectType
 * string and the name CompleteRestore set in its constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Run Post-Restore Actions")]
    public class completeRestoreCommand : forestAgentCommand
    {
        public completeRestoreCommand()
        {
            objectType = "cyverex.graph.completeRestoreCommand";
            name = "CompleteRestore";
        }
    }
}
