namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents a counter value holding a count
    /// </summary>
    public class longCounterValue : counterValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="longCounterValue"/> class.
        /// </summary>
        public longCounterValue()
        {
            // Subclasses such as the system counter value set their own type name after this
            // constructor has run, so the last constructor in the chain wins.
            objectType = "cyverex.graph.longCounterValue";
        }

        /// <summary>
        /// Gets or sets the count.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public long count
        {
            // An unset count reads back as zero.
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }
    }
}
