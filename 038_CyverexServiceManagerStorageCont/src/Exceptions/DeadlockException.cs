using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a bad request operation due to dead lock.
/// </summary>
/// <seealso cref="BadRequestException" />
public class DeadlockException : BadRequestException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DeadlockException" /> class.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public DeadlockException(Exception ex) : base(string.Format(Errors.Storage_Deadlock), ex)
    {
    }
}
