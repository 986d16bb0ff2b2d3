namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes a retry parameters
    /// </summary>
    public class RetryParameters
    {
        /// <summary>
        /// Gets or sets the maximum number of retries.
        /// </summary>
        /// <value>The maximum retries.</value>
        public int MaxRetries { get; set; }

        /// <summary>
        /// Gets or sets the retry delay in milliseconds.
        /// 0 means immediate.
        /// </summary>
        /// <value>The retry delay.</value>
        public int RetryDelay { get; set; }
    }
}
