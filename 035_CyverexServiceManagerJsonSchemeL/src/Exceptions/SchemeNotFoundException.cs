/*
 * Exception type for a scheme that cannot be found; its four constructors only pass a message, an
 * inner exception or serialization data to Exception.
 */
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Exceptions;
public class SchemeNotFoundException : Exception
{
    public SchemeNotFoundException()
    {
    }

    public SchemeNotFoundException(string? message) : base(message)
    {
    }

    public SchemeNotFoundException(string? message, Exception? innerException) : base(message, innerException)
    {
    }

    protected SchemeNotFoundException(
        SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
