using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a bad request due to timeout.
/// </summary>
/// <seealso cref="BadRequestException" />
public class GenericTimeoutException : BadRequestException
{
    /// <summary>
    /// Initializes an instance of a <see cref="GenericTimeoutException"/> class.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public GenericTimeoutException(Exception ex) : base(ex.Message, ex)
    {
    }
}
