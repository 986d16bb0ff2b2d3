using System;

namespace Cyverex.ServiceManager.Storage;

/// <summary>
/// Raised when the items a query needs cannot be read.
/// </summary>
public class ServiceManagerQueryException : Exception
{
    public ServiceManagerQueryException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
