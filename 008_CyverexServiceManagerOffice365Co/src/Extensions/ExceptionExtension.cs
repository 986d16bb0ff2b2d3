/*
 * Builds one readable message from a Graph ServiceException.
 */
using System;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions;

public static class ExceptionExtension
{
    public static string GetMessage(this ServiceException serviceException)
    {
        var message = serviceException.Error?.Message ?? serviceException.Message ?? serviceException.StatusCode.ToString();
        var inner = serviceException.Error?.InnerError?.Message;
        // The inner error message is appended only when the message does not already contain it,
        // so "Bad id" with inner "Bad id" stays "Bad id".
        if (!String.IsNullOrEmpty(inner) && !message.Contains(inner))
            message += " " + inner;

        return message;
    }
}
