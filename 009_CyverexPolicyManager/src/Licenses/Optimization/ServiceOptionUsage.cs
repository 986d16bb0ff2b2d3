/*
 * Usage of one service option by a user: current tier, severity, multiplier and usage status,
 * which Optimizer reads when scoring bundles.
 */
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
    internal sealed class ServiceOptionUsage
    {
        public string Id { get; set; }
        public ServiceOptionSyntax Syntax { get; set; }
        public Tier CurrentTier { get; set; }
        public string Severety { get; set; }
        public double Multiplier { get; set; }
        public ServiceOptionUsageStatus Status { get; set; }
    }
}
