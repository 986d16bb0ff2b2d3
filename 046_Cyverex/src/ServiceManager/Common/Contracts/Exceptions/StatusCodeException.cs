/*
 * Exception carrying an HTTP status code and an optional ExceptionSource, turned into an
 * ErrorDetails payload through Details. Constructors that take no code keep the
 * InternalServerError default from the property initializer. Template overloads format through
 * SafeFormat, so a bad template or mismatched args falls back to the raw template text.
 */
using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

public class StatusCodeException : Exception
{
    /// <summary>
    ///     状态码
    /// </summary>
    public HttpStatusCode StatusCode { get; } = HttpStatusCode.InternalServerError;

    public StatusCodeException(HttpStatusCode code, string message) : base(message)
    {
        StatusCode = code;
    }

    public StatusCodeException(HttpStatusCode code, string message, ExceptionSource source) : base(message)
    {
        StatusCode = code;
        SourceSystem = source;
    }

    public StatusCodeException(HttpStatusCode code, string message, Exception innerException) : base(message,
        innerException)
    {
        StatusCode = code;
    }

    public StatusCodeException(HttpStatusCode code, string message, ExceptionSource source, Exception innerException) :
        base(message, innerException)
    {
        StatusCode = code;
        SourceSystem = source;
    }

    /// <summary>
    /// Binds when the trailing arguments match no more specific overload, e.g. (NotFound, "User {0}
    /// missing", "bob") yields "User bob missing".
    /// </summary>
    public StatusCodeException(HttpStatusCode code, string messageTemplate, params object[] args) :
        this(code, messageTemplate.SafeFormat(args))
    {
    }

    /// <summary>
    /// The source comes before the template here, unlike the non-template overload that takes a
    /// source last.
    /// </summary>
    public StatusCodeException(HttpStatusCode code, ExceptionSource source, string messageTemplate,
        params object[] args) : this(code, messageTemplate.SafeFormat(args), source)
    {
    }

    public StatusCodeException()
    {
    }

    /// <summary>
    /// The message is the enum name, e.g. NotFound gives "NotFound".
    /// </summary>
    public StatusCodeException(HttpStatusCode code) : base(code.ToString())
    {
        StatusCode = code;
    }

    public StatusCodeException(string message) : base(message)
    {
    }

    public StatusCodeException(string message, ExceptionSource source) : base(message)
    {
        SourceSystem = source;
    }

    public StatusCodeException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Built fresh on each read; Code is the enum name rather than the number, and InnerErrors is
    /// left unset.
    /// </summary>
    public virtual ErrorDetails Details => new()
    {
        Message = Message,
        Code = StatusCode.ToString(),
        Source = SourceType
    };

    /// <summary>
    /// Null when no source was given or when the source is ExceptionSource.Internal.
    /// </summary>
    public string SourceType => SourceSystem?.ExternalSystemType;

    /// <summary>
    /// Only constructors or subclasses can set this, and subclasses can override it.
    /// </summary>
    public virtual ExceptionSource SourceSystem { get; protected set; }
}
