using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents system counter value
    /// </summary>
    public class systemCounterValue : longCounterValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="systemCounterValue"/> class.
        /// </summary>
        public systemCounterValue()
        {
            // This constructor runs after the long counter value constructor, so its type name
            // replaces the base type name.
            objectType = "cyverex.graph.systemCounterValue";
        }

        /// <summary>
        /// Gets or sets the name of the system.
        /// </summary>
        /// <value>
        /// The name of the system.
        /// </value>
        [System]
        [DefaultSet]
        public string systemName
        {
            // System name and identifier are system members returned in the default set, tying
            // each count to one managed system.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the system identifier.
        /// </summary>
        /// <value>
        /// The system identifier.
        /// </value>
        [System]
        [DefaultSet]
        public string systemId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
