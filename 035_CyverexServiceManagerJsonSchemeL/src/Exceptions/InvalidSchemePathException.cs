/*
 * Exception for a scheme path that cannot be resolved, such as a property set name that matches
 * nothing; every constructor only forwards to Exception.
 */
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Exceptions;

public class InvalidSchemePathException : Exception
{
    public InvalidSchemePathException()
    {
    }

    public InvalidSchemePathException(string? message) : base(message)
    {
    }

    public InvalidSchemePathException(string? message, Exception? innerException) : base(message, innerException)
    {
    }

    protected InvalidSchemePathException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
