using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a bad request due to network availability.
/// </summary>
/// <seealso cref="BadRequestException" />
public class NetworkNameNotAvailableException : BadRequestException
{
    /// <summary>
    /// Initializes an instance of a <see cref="NetworkNameNotAvailableException"/> class.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public NetworkNameNotAvailableException(Exception ex) : base(ex.Message, ex)
    {
    }
}
