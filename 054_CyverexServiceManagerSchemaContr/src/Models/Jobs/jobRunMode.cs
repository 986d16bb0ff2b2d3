namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    /// <summary>
    /// Records how a run was started; none is the zero value and is not expected on a real run.
    /// </summary>
    public enum jobRunMode
    {
        /// <summary>
        /// should not happen
        /// </summary>
        none = 0,
        /// <summary>
        /// Continuous or eternal, started when the services started and never stopped
        /// as long as the continuous job exists
        /// </summary>
        continuous = 1,
        /// <summary>
        /// Scheduled to start at pre-defined times
        /// </summary>
        scheduled = 2,
        /// <summary>
        /// Started manually through the API
        /// </summary>
        manual = 3
    }
}
