using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents a license counter
    /// </summary>
    [DisabledUpdate(Value = true)]
    public class licenseCounter : statisticsCounter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="licenseCounter"/> class.
        /// </summary>
        public licenseCounter()
        {
            // Updates are disabled on this type through the attribute above, so these counters are
            // written by the system rather than edited through the API.
            objectType = "cyverex.graph.licenseCounter";
        }

        /// <summary>
        /// Gets or sets the totals.
        /// </summary>
        /// <value>
        /// The totals.
        /// </value>
        [System]
        [DefaultSet]
        public longCounterValue[] totals
        {
            // Both lists are system members in the default set, so they come back without being
            // selected explicitly.
            get { return GetMember<longCounterValue[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the managed systems stats.
        /// </summary>
        /// <value>
        /// The managed systems stats.
        /// </value>
        [System]
        [DefaultSet]
        public systemCounterValue[] managedSystemsStats
        {
            // Each entry carries the system name and identifier alongside its count.
            get { return GetMember<systemCounterValue[]>(); }
            set { SetMember(value); }
        }
    }
}
