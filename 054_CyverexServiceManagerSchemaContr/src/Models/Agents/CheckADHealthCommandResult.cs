/*
 * Result counterpart of checkADHealthCommand. Its constructor sets objectType, and testResults
 * carries the returned healthCheckTestResult entries.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class checkADHealthCommandResult : forestAgentCommandResult
    {
        public checkADHealthCommandResult()
        {
            objectType = "cyverex.graph.checkADHealthCommandResult";
        }

        public healthCheckTestResult[]? testResults
        {
            get => GetMember<healthCheckTestResult[]?>();
            set => SetMember(value);
        }
    }
}
