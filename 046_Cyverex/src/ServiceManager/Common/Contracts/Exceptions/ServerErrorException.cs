/*
 * Exception pinned to InternalServerError for every constructor.
 */
using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

public class ServerErrorException : StatusCodeException
{
    /// <summary>
    /// Through the base code-only constructor, the message becomes the enum name,
    /// "InternalServerError".
    /// </summary>
    public ServerErrorException() : base(HttpStatusCode.InternalServerError)
    {
    }

    public ServerErrorException(string message) : base(HttpStatusCode.InternalServerError, message)
    {
    }

    public ServerErrorException(string message, Exception innerException) : base(HttpStatusCode.InternalServerError,
        message,
        innerException)
    {
    }
}
