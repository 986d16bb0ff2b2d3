using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents object type counter root
    /// </summary>
    [DisableDeletion(Value = true)]
    public class statisticsRoot : singletonEntity
    {
        /// <summary>
        /// Gets or sets the counters.
        /// </summary>
        /// <value>
        /// The counters.
        /// </value>
        public statisticsCounter[] counters { get; set; }

        /// <summary>
        /// Gets or sets the aggregation rules.
        /// </summary>
        /// <value>
        /// The aggregation rules.
        /// </value>
        public aggregationRule[] aggregationRules { get; set; }

        /// <summary>
        /// Gets or sets the performance counters.
        /// </summary>
        /// <value>
        /// The performance counters.
        /// </value>
        public performanceCounter[] performanceCounters { get; set; }
    }
}
