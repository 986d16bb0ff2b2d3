/*
 * Result holding one array of health check test results, with its own @odata.type tag set in the
 * constructor.
 */
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Newtonsoft.Json;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class CheckADHealthCommandResult : AgentCommandResult
    {
        public CheckADHealthCommandResult()
        {
            this.odataType = "#cyverex.graph.checkADHealthCommandResult";
        }

        public HealthCheckTestResult[] testResults { get; set; }
    }
}
