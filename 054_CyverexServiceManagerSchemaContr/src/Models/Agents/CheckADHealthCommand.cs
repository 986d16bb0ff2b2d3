/*
 * Describes a forest agent command that runs a chosen set of health tests. The constructor stamps
 * objectType and the name CheckADHealth, and tests lists the healthCheckTest entries to run.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Check Active Directory Health")]
    public class checkADHealthCommand : forestAgentCommand
    {
        public checkADHealthCommand()
        {
            objectType = "cyverex.graph.checkADHealthCommand";
            name = "CheckADHealth";
        }

        public healthCheckTest[]? tests
        {
            get => GetMember<healthCheckTest[]?>();
            set => SetMember(value);
        }
    }
}
