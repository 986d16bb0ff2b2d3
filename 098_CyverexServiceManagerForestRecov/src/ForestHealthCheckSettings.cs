/*
 * Holds the health-check options bound through IOptions, whose severity overrides
 * BpaSeverityMapper keys by ModelId plus RuleId, LinkId, or both.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public sealed class ForestHealthCheckSettings
    {
        public BpaSettings? Bpa { get; set; }

        public class BpaSettings
        {
            public SeverityMap[] SeverityMap { get; set; }
        }

        public class SeverityMap
        {
            /// <summary>
            /// Matched against the last path segment of a result's model id.
            /// </summary>
            public string ModelId { get; set; }
            public string? RuleId { get; set; }
            public string? LinkId { get; set; }
            public bpaSeverity Severity { get; set; }
        }
    }
}
