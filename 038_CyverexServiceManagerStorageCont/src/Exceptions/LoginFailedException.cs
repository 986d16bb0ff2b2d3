using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a bad request due to login failure.
/// </summary>
/// <seealso cref="BadRequestException" />
public class LoginFailedException : BadRequestException
{
    /// <summary>
    /// Initializes an instance of a <see cref="LoginFailedException"/> class.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public LoginFailedException(Exception ex) : base(ex.Message, ex)
    {
    }
}
