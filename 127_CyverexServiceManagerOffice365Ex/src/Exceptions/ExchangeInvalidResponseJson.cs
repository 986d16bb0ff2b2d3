/*
 * Conflict exception that reuses the original exception's message, so that exception must not be
 * null.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeInvalidResponseJson : ConflictException
    {
        public ExchangeInvalidResponseJson(Exception origException) : base(origException.Message, origException)
        {
        }
    }
}
