/*
 * Turns exceptions or execution errors into ErrorDetails; a StatusCodeException passes its own
 * details through, while other exceptions supply their message, falling back to the inner
 * exception's message when it is null.
 */
using System;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Extensions;

internal static class ExceptionExtension {
  internal static ErrorDetails CreateErrorDetails(this Exception ex) =>
    ex switch {
      StatusCodeException exception => exception.Details,
      _ => new ErrorDetails { Message = ex.Message ?? ex?.InnerException?.Message }
    };

  internal static ErrorDetails CreateErrorDetails(this executionError error) => new() {
    Code = error.code,
    Message = error.message
  };
}
