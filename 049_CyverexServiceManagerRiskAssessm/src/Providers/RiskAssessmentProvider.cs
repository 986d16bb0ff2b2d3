/*
 * Exposes the risk assessment root as a built-in singleton graph object named "riskAssessment",
 * with its id taken from WellKnownId.RiskAssessmentRoot; the base class receives that name and the
 * instance the static factory builds when the provider is constructed.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.RiskAssessment;

namespace Cyverex.ServiceManager.RiskAssessment.Providers
{
    internal sealed class RiskAssessmentProvider : BaseSingletonProvider
    {
        public RiskAssessmentProvider() : base("riskAssessment", CreateInstance())
        {
        }

        private static riskAssessmentRoot CreateInstance()
        {
            return new riskAssessmentRoot
            {
                id = WellKnownId.RiskAssessmentRoot.ToString(),
                objectName = "riskAssessment",
                builtIn = true,
                objectType = "cyverex.graph.riskAssessmentRoot",
            };
        }
    }
}
