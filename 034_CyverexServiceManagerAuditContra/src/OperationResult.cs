namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// Result of the operation
    /// </summary>
    public enum OperationResult
    {
        /// <summary>
        /// Operation completed successfully.
        /// </summary>
        Success = 0,
        /// <summary>
        /// Operation failed.
        /// </summary>
        Failure = 1,
        /// <summary>
        /// Operation timed out.
        /// </summary>
        Timeout = 2,
        /// <summary>
        /// Unknown future value
        /// </summary>
        UnknownFutureValue = 3,
    }
}
