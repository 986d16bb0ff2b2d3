using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a case where the DB database used for collection has too much data.
/// </summary>
/// <seealso cref="UnavailableException"/>
public class DataCollectionSpaceThresholdException : UnavailableException
{
    /// <summary>
    /// Initializes an instance of the <see cref="DataCollectionSpaceThresholdException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    public DataCollectionSpaceThresholdException(string message) : base(message)
    {
    }
}
