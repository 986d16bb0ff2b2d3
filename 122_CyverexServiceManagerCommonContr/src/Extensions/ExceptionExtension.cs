/*
 * Helpers that inspect exception chains and HTTP failures: finding inner exceptions by type,
 * unwrapping single-item aggregates, reading status codes or response bodies from Flurl and Graph
 * exceptions, and turning status codes into matching exception types.
 */
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Flurl.Http;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class ExceptionExtension
{
    public static TException? FindInnerException<TException>(this Exception? exception) where TException : Exception
    {
        // The walk starts with the exception itself, so a match at the top is returned before any
        // inner one.
        while (exception is not null)
        {
            if (exception is TException exMatch) return exMatch;
            exception = exception.InnerException;
        }

        return null;
    }

    public static string? GetInnerMostMessage(this Exception? exception)
    {
        while (exception?.InnerException?.Message is not null) exception = exception?.InnerException;
        return exception?.Message;
    }

    public static IEnumerable<Exception> FindInnerExceptions(this Exception? exception, Type type)
    {
        var result = new List<Exception>();
        while (exception is not null)
        {
            if (type.IsAssignableFrom(exception.GetType())) result.Add(exception);
            exception = exception.InnerException;
        }

        return result;
    }

    public static Exception StripAggregate(this Exception exception)
    {
        // Only a single-inner aggregate is unwrapped, one level deep; with zero or several inners
        // the aggregate comes back unchanged.
        if (exception is AggregateException agg && agg.InnerExceptions is not null && agg.InnerExceptions.Count == 1)
            return agg.InnerExceptions.First();
        return exception;
    }

    public static async Task<T?> GetErrorDetailsAsync<T>(this Exception exception)
    {
        T? result = default;
        if (exception is FlurlHttpException flurlEx)
            try
            {
                // A body that can't be read as T is ignored, leaving the default.
                result = await flurlEx.GetResponseJsonAsync<T>();
            }
            catch (Exception)
            {
            }

        return result;
    }

    public static Exception? ToException(this HttpStatusCode code, ExceptionSource source)
    {
        if (code == HttpStatusCode.NotFound)
            return new NotFoundException();
        if (code == HttpStatusCode.Conflict)
            return new ConflictException();
        if (code == HttpStatusCode.BadRequest)
            return new BadRequestException();
        if (code == HttpStatusCode.Forbidden)
            return new ForbiddenException(null, source);
        // The specific codes are checked first; any 2xx code gives null and every other code, e.g.
        // 500, gives a StatusCodeException.
        if ((int)code >= 200 && (int)code < 300) return null;
        return new StatusCodeException(code, null, source);
    }

    public static ExceptionSource? WithAddress(this ExceptionSource? source, string? address)
    {
        // The source is returned as is only when both the new and the old address are empty;
        // otherwise a new source carries the given address.
        if (string.IsNullOrEmpty(address))
            if (string.IsNullOrEmpty(source?.Address))
                return source;
        return new ExceptionSource(source?.ExternalSystemType, address);
    }

    public static HttpStatusCode? GetStatusCode(this Exception exception)
    {
        if (exception is ServiceException serviceEx) return serviceEx.StatusCode;
        if (exception is StatusCodeException codeEx) return codeEx.StatusCode;
        if (exception is FlurlHttpException flurlEx)
        {
            var intCode = flurlEx.StatusCode;
            if (intCode.HasValue)
            {
                var code = Enum.GetValues<HttpStatusCode>().FirstOrDefault(m => (int)m == intCode.Value);
                // FirstOrDefault yields 0 when no member has the code, so for nonzero codes this
                // comparison keeps only codes HttpStatusCode defines.
                if ((int)code == intCode) return code;
            }
        }

        return null;
    }
}
