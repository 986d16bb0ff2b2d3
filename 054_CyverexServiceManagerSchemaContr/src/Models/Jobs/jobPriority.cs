namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    /// <summary>
    /// A lower number means a higher priority, while default is 0 and sits below high. Sorting by
    /// value therefore puts default first unless it is handled separately.
    /// </summary>
    public enum jobPriority
    {
        /// <summary>
        /// Default
        /// </summary>
        @default = 0,
        /// <summary>
        /// High
        /// </summary>
        high = 1000,
        /// <summary>
        /// Medium
        /// </summary>
        medium = 2000,
        /// <summary>
        /// Low
        /// </summary>
        low = 3000,
    }
}
