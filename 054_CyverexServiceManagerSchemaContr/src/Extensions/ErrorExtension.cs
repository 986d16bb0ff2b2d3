/*
 * Turns exceptions, including StatusCodeException values with optional details, into
 * executionError records for callers. ToExecutionError builds one record, taking its code and type
 * from the outermost exception and its message optionally joined from inner exceptions.
 * ToExecutionErrors walks the inner-exception chain and builds one record per distinct non-empty
 * message. Codes and messages come from the details first, then fall back to the status code or
 * HResult and the plain exception message.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions;

public static class ErrorExtension
{
    public static executionError ToExecutionError(
        this Exception exception,
        bool joinInnerMessages = false
    )
    {
        if (exception == null)
        {
            return null;
        }
        exception = exception.StripAggregate();
        var error = new executionError { code = GetCode(exception), type = exception.GetType().FullName, };
        var messages = new HashSet<string>();
        while (exception != null)
        {
            // Without joinInnerMessages, the loop ends after the first message, so only the outer
            // message is kept.
            if (!joinInnerMessages && messages.Any())
            {
                break;
            }
            string message = GetMessage(exception);
            // Stops when a deeper message contains one already collected, e.g. outer "Timeout"
            // then inner "Call failed: Timeout", so repeated wrapping text is not listed twice.
            if (message == null || messages.Any(m => message.Contains(m)))
            {
                break;
            }
            messages.Add(message);
            exception = exception.InnerException;
        }
        // Messages are joined with CRLF in the order they were collected, from the outermost level
        // inward.
        error.message = string.Join("\r\n", messages);
        return error;
    }

    public static executionError[] ToExecutionErrors(this Exception exception)
    {
        if (exception == null)
        {
            return null;
        }
        var errors = new List<executionError>();
        while (exception != null)
        {
            // The aggregate is stripped at every level of the chain, not only at the top.
            exception = exception.StripAggregate();
            string message = GetMessage(exception);
            if (!message.IsEmpty() && !errors.Any(a => a.message.Is(message)))
            {
                errors.Add(
                    new executionError { message = message, code = GetCode(exception), type = exception.GetType().FullName, }
                );
            }
            exception = exception.InnerException;
        }
        // Returns null rather than an empty array when every message was empty or a duplicate.
        if (!errors.Any())
        {
            return null;
        }
        return errors.ToArray();
    }

    private static string GetCode(Exception exception)
    {
        // The order of choice is the details code first, then the HTTP status code as text, and
        // only for other exceptions the HResult.
        string code = (exception as StatusCodeException)?.Details?.Code;
        if (code == null)
        {
            if ((exception as StatusCodeException) == null)
            {
                code = null;
            }
            else
            {
                code = (exception as StatusCodeException)?.StatusCode.ToString();
            }
            if (code == null)
            {
                code = exception.HResult.ToString();
            }
        }
        return code;
    }

    private static string GetMessage(Exception exception)
    {
        // The details message wins over Exception.Message whenever it is set.
        return (exception as StatusCodeException)?.Details?.Message ?? exception.Message;
    }
}
