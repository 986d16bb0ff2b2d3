namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// Defines the week number of a month to trigger the rule.
    /// </summary>
	public enum scheduleMonthWeekNumberType
    {
        /// <summary>
        /// undefined
        /// Remark: Use this settting in the <see cref="scheduleType"/> differs from <see cref="scheduleType.undefined"/>
        /// </summary>
        undefined = 0,
        /// <summary>
        /// first week of month
        /// </summary>
        first = 1,
        /// <summary>
        /// second week of month
        /// </summary>
        second = 2,
        /// <summary>
        /// third week of month
        /// </summary>
        third = 3,
        /// <summary>
        /// fourth week of month
        /// </summary>
        fourth = 4,
        /// <summary>
        /// last week of month
        /// </summary>
        last = -1,
    }

}
