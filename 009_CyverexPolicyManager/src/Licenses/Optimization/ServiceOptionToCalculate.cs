/*
 * Service option that applies to a user, with its severity, score multiplier and whether its plan
 * was assigned recently.
 */
using Cyverex.PolicyManager.Model;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
    internal sealed class ServiceOptionToCalculate
    {
        public ServiceOption ServiceOption { get; set; }
        public string Severity { get; set; }
        public double Multiplier { get; set; }
        public bool NewlyAssigned { get; set; }
    }
}
