/*
 * Raises a forbidden error for Exchange log access, tagging it with the EXO source and keeping the
 * inner exception.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System;

namespace Cyverex.ServiceManager.Audit.Contracts.Exceptions
{
    public class ExchangeLogForbiddenException : ForbiddenException
    {
        public ExchangeLogForbiddenException(string message, Exception inner) : base(message, ExceptionSource.EXO, inner)
        {
        }
    }
}
