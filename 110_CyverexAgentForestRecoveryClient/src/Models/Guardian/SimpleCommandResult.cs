/*
 * Result that adds only a success flag to the base fields, under its own type tag.
 */
namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class SimpleCommandResult : AgentCommandResult
    {
        public SimpleCommandResult()
        {
            this.odataType = "#cyverex.graph.simpleCommandResult";
        }

        public bool succeeded { get; set; }
    }
}
