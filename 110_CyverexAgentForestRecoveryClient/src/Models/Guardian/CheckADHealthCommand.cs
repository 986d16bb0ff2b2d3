/*
 * Command carrying an array of health check tests.
 */
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Newtonsoft.Json;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class CheckADHealthCommand : AgentCommand
    {
        public HealthCheckTest[] tests { get; set; }
    }
}
