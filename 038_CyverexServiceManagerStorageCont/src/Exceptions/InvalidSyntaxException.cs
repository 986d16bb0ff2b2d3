using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <seealso cref="Cyverex.ServiceManager.Common.Contracts.Exceptions.BadRequestException" />
public class InvalidSyntaxException : BadRequestException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidSyntaxException" /> class.
    /// </summary>
    /// <param name="inner">The inner.</param>
    public InvalidSyntaxException(Exception inner) : base(inner.Message, inner)
    {
    }
}
