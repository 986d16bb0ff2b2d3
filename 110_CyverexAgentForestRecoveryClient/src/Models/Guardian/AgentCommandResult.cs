/*
 * Base of the result types, carrying id, name, outcome, errors and warnings; the type tag is
 * written as @odata.type, and each subclass constructor runs after this one and replaces the
 * default tag.
 */
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Newtonsoft.Json;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class AgentCommandResult
    {
        public AgentCommandResult()
        {
            this.odataType = "#cyverex.graph.forestAgentCommandResult";
        }

        [JsonProperty("@odata.type")]
        public string odataType { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public ExecutionResult executionResult { get; set; }
        public ExecutionError[] errors { get; set; }
        public ExecutionError[] warnings { get; set; }
    }
}
