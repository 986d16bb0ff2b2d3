/*
 * Exception thrown when a scheme path or id is malformed, for example by the path helpers in
 * UIContextExtentions. The protected constructor supports runtime serialization of the exception.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Exceptions;

public class InvalidUISchemeException : Exception
{
    public InvalidUISchemeException()
    {
    }

    public InvalidUISchemeException(string message) : base(message)
    {
    }

    public InvalidUISchemeException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected InvalidUISchemeException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
