using Cyverex.ServiceManager.Schema.Contracts.Attributes;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents counter for different objects per managedSystem
    /// </summary>
    public class managedSystemObjects : GraphObject
    {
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
            // System name and identifier together identify which managed system the object counts
            // belong to.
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

        /// <summary>
        /// Gets or sets the objects.
        /// </summary>
        /// <value>
        /// The objects.
        /// </value>
        [System]
        [DefaultSet]
        public longCounterValue[] objects
        {
            // The counters are a list of long counter values, one per object type, returned in the
            // default set.
            get { return GetMember<longCounterValue[]>(); }
            set { SetMember(value); }
        }
    }
}
