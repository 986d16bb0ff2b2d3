/*
 * Carries a built risk alert with a warnings list that starts empty, so callers can add
 * executionError entries without a null check.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public class RiskAlertResult
    {
        public riskAlert Alert { get; set; }
        public List<executionError> Warnings { get; set; } = new List<executionError>();
    }
}
