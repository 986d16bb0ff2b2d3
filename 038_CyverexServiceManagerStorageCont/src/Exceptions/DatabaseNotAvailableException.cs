using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a bad request operation that indicates connectivity database issue
/// </summary>
/// <seealso cref="BadRequestException" />
public class DatabaseNotAvailableException : BadRequestException
{
    /// <summary>
    /// Initializes an instance of a <see cref="DatabaseNotAvailableException"/> class.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public DatabaseNotAvailableException(Exception ex) : base(ex.Message, ex)
    {
    }
}
