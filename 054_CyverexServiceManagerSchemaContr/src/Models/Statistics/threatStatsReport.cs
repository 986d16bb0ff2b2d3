namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents time stats
    /// </summary>
    public class threatStatsReport : GraphObject
    {
        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public alertTimeLineItem[] items
        {
            // Each item is one time period of severity counts.
            get { return GetMember<alertTimeLineItem[]>(); }
            set { SetMember(value); }
        }
    }
}
