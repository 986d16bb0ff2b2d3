/*
 * Conflict exception for a name clash; it either reuses the native message or formats the name
 * into the Errors.Exchange_ObjectExists resource text, the same text ExchangeObjectExistsException
 * uses.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeNameAlreadyExistsException : ConflictException
    {
        public ExchangeNameAlreadyExistsException(Exception nativeException) : base(nativeException.Message,
            nativeException)
        {
        }

        public ExchangeNameAlreadyExistsException(string name, Exception nativeException) : base(
            string.Format(Errors.Exchange_ObjectExists, name), nativeException)
        {
        }
    }
}
