/*
 * Internal result reporting a state string and whether a reboot is required, under its own type
 * tag.
 */
namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    internal class installFeatureCommandResult : AgentCommandResult
    {
        public installFeatureCommandResult()
        {
            this.odataType = "#cyverex.graph.installFeatureCommandResult";
        }

        public bool rebootRequired { get; set; }
        public string state { get; set; }
    }
}
