/*
 * Builds a copy of an error with only its message replaced, keeping code, inner errors and source;
 * null input gives null.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class ErrorDetailsExtension
{
    public static ErrorDetails? ReplaceMessage(this ErrorDetails? error, string? message)
    {
        if (error == null)
            return null;
        return new ErrorDetails
        {
            Code = error.Code,
            InnerErrors = error.InnerErrors,
            Source = error.Source,
            Message = message
        };
    }
}
