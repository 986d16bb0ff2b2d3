namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents time stats
    /// </summary>
    public class changeStatsReport : GraphObject
    {
        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public changeTimeLineItem[] items
        {
            // Each item is one time period of change counts.
            get { return GetMember<changeTimeLineItem[]>(); }
            set { SetMember(value); }
        }
    }
}
