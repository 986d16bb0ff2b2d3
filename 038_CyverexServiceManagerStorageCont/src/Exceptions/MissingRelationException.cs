using System;
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

/// <summary>
/// Describes a link navigation property wrong entity type exception
/// </summary>
/// <seealso cref="StatusCodeException"/>
public class MissingRelationException : StatusCodeException
{
    /// <summary>
    /// Initializes an instance of a <see cref="MissingRelationException"/> class.
    /// </summary>
    public MissingRelationException() : base(HttpStatusCode.NotFound)
    {
    }

    /// <summary>
    /// Initializes an instance of a <see cref="MissingRelationException"/> class.
    /// </summary>
    public MissingRelationException(string message) : base(HttpStatusCode.NotFound, message)
    {
    }

    /// <summary>
    /// Initializes an instance of a <see cref="MissingRelationException"/> class.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The inner exception.</param>
    public MissingRelationException(string message, Exception innerException) : base(HttpStatusCode.NotFound, message,
        innerException)
    {
    }
}
