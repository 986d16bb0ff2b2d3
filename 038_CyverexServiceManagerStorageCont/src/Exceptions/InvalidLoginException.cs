using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a bad request due to invalid login.
/// </summary>
/// <seealso cref="BadRequestException" />
public class InvalidLoginException : BadRequestException
{
    /// <summary>
    /// Initializes an instance of a <see cref="InvalidLoginException"/> class.
    /// </summary>
    public InvalidLoginException() : base(Errors.Storage_InvalidLoginName)
    {
    }

    /// <summary>
    /// Initializes an instance of a <see cref="InvalidLoginException"/> class.
    /// </summary>
    /// <param name="inner">The inner exception.</param>
    public InvalidLoginException(Exception inner) : base(Errors.Storage_InvalidLoginName, inner)
    {
    }
}
