namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents time zone stas
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Statistics.timeLineStats" />
    public class timeZoneStats : timeLineStats
    {
        /// <summary>
        /// Gets or sets the zone offset.
        /// </summary>
        /// <value>
        /// The zone offset.
        /// </value>
        public string zoneOffset
        {
            // The offset is kept as a string and is not parsed or validated here.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
