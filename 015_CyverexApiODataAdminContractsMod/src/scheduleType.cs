namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// Defines on which time rule will be triggered.
    /// </summary>
	public enum scheduleType
    {
        /// <summary>
        /// undefined is not using a schedule
        /// </summary>
        undefined = 0,
        /// <summary>Run rule at one time</summary>
        oneTime = 1,
        /// <summary>
        /// day of month
        /// </summary>
        monthly = 2,
        /// <summary>
        /// day of week
        /// </summary>
        weekly = 3,
        /// <summary>
        /// every day
        /// </summary>
        daily = 4,
        /// <summary>
        /// Raise event every hour on weeks or days.
        /// </summary>
        hourly = 5,
    }

}
