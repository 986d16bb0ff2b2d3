using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a bad request due to connection closed.
/// </summary>
/// <seealso cref="BadRequestException" />
public class ConnectionClosedException : BadRequestException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionClosedException" /> class.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public ConnectionClosedException(Exception ex) : base(ex.Message, ex)
    {
    }
}
