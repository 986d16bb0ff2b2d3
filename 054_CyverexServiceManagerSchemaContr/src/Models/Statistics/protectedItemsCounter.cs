using Cyverex.ServiceManager.Schema.Contracts.Attributes;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents a counter of protected items
    /// </summary>
    [DisabledUpdate(Value = true)]
    public class protectedItemsCounter : statisticsCounter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="protectedItemsCounter"/> class.
        /// </summary>
        public protectedItemsCounter()
        {
            // Updates are disabled for this type, so its totals and per-system objects are filled
            // by the system and returned in the default set.
            objectType = "cyverex.graph.protectedItemsCounter";
        }

        /// <summary>
        /// Gets or sets the object type counters
        /// </summary>
        /// <value>
        /// The object type counters.
        /// </value>
        [System]
        [DefaultSet]
        public longCounterValue[] totals
        {
            // Totals are kept across all systems, while the per-system breakdown is held in a
            // separate list.
            get { return GetMember<longCounterValue[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the object type counters.
        /// </summary>
        /// <value>
        /// The object type counters.
        /// </value>
        [System]
        [DefaultSet]
        public managedSystemObjects[] objectsPerSystem
        {
            // Each entry groups the object counts of one managed system.
            get { return GetMember<managedSystemObjects[]>(); }
            set { SetMember(value); }
        }
    }
}
