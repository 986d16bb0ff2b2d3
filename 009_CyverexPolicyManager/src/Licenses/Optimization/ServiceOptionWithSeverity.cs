/*
 * Service option paired with its configured severity and the score multiplier resolved for it.
 */
using Cyverex.PolicyManager.Model;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
    internal sealed class ServiceOptionWithSeverity
    {
        public ServiceOption ServiceOption { get; set; }
        public string Severity { get; set; }
        public double Multiplier { get; set; }
    }
}
