/*
 * Parameterless command whose constructor only sets objectType and the name CheckWindowsUpdates,
 * which ends in a plural unlike the class name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Verify Windows Update")]
    public class checkWindowsUpdateCommand : forestAgentCommand
    {
        public checkWindowsUpdateCommand()
        {
            objectType = "cyverex.graph.checkWindowsUpdateCommand";
            name = "CheckWindowsUpdates";
        }
    }
}
