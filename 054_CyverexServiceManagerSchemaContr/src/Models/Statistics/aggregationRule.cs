using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents aggregation rule
    /// </summary>
    public class aggregationRule : queryObject
    {
        /// <summary>
        /// The path
        /// </summary>
        [Required]
        public string path
        {
            // The path is marked as required, so a rule without it is expected to fail validation
            // wherever the Required attribute is checked.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the aggregate by.
        /// </summary>
        /// <value>
        /// The aggregate by.
        /// </value>
        public string[] aggregateBy
        {
            // Each entry in this list is a separate aggregation key; the display names in the next
            // list are meant to line up with these entries by position.
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the aggregation display names.
        /// </summary>
        /// <value>
        /// The aggregation display names.
        /// </value>
        public string[] aggregationDisplayNames
        {
            // No check here enforces that this list has the same length as the aggregation key
            // list.
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the name of the counter.
        /// </summary>
        /// <value>
        /// The name of the counter.
        /// </value>
        public string counterName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the number of top elements.
        /// </summary>
        /// <value>
        /// The number of top elements.
        /// </value>
        public int numberOfTopElements
        {
            // An unset value reads back as zero.
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// The mandatory paths
        /// </summary>
        public string[] mandatoryElements
        {
            // These entries are kept separate from the top-element count.
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the name of the other value.
        /// </summary>
        /// <value>
        /// The name of the other value.
        /// </value>
        public string otherValueName
        {
            // The other-value name and display name label whatever falls outside the top elements.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the display name of the other value.
        /// </summary>
        /// <value>
        /// The display name of the other value.
        /// </value>
        public string otherValueDisplayName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
