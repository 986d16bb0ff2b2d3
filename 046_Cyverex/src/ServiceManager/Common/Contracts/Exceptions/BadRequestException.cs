using System.ComponentModel.DataAnnotations;
using System.Net;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Always carries status 400.
/// </summary>
public class BadRequestException : StatusCodeException
{
    public BadRequestException() : base(HttpStatusCode.BadRequest)
    {
    }

    public BadRequestException(string message) : base(HttpStatusCode.BadRequest, message)
    {
    }

    public BadRequestException(string messageTemplate, params object[] args) : base(HttpStatusCode.BadRequest, messageTemplate, args)
    {
    }

    public BadRequestException(string message, ExceptionSource source) : base(HttpStatusCode.BadRequest, message, source)
    {
    }

    public BadRequestException(string message, Exception innerException) : base(HttpStatusCode.BadRequest,
        message,
        innerException)
    {
    }

    /// <summary>
    /// One error per invalid member; the message joins their texts.
    /// </summary>
    public BadRequestException(IEnumerable<ValidationResult> validationResults) : base(HttpStatusCode.BadRequest,
        string.Join(" ", validationResults?.Select(r => r.ErrorMessage) ?? Array.Empty<string>()))
    {
        ValidationResults = validationResults?.ToArray() ?? Array.Empty<ValidationResult>();
    }

    /// <summary>
    /// The per-member errors, empty unless the exception was built from them.
    /// </summary>
    public IEnumerable<ValidationResult> ValidationResults { get; } = Array.Empty<ValidationResult>();

    public BadRequestException(string message, ExceptionSource source, Exception innerException) : base(
        HttpStatusCode.BadRequest,
        message,
        source,
        innerException)
    {
    }
}
