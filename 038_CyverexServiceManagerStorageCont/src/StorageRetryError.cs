namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Describes a storage retry error
/// </summary>
/// <seealso cref="RetryParameters" />
public sealed class StorageRetryError : RetryParameters
{
    /// <summary>
    /// Gets or sets the error code.
    /// </summary>
    /// <value>The error code.</value>
    public int ErrorCode { get; set; }
}
