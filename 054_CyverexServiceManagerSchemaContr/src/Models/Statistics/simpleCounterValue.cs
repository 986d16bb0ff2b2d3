namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents a object type counter
    /// </summary>
    public class simpleCounterValue : GraphObject
    {
        /// <summary>
        /// Gets or sets the count of items.
        /// </summary>
        /// <value>
        /// The count of items.
        /// </value>
        public long count
        {
            // The count is 64-bit and reads back as zero when unset.
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }
    }
}
