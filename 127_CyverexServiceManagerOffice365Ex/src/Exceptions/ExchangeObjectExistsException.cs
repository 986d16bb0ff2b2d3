/*
 * Conflict exception for an existing object, taking the native message or inserting the given name
 * into the Exchange_ObjectExists resource string through string.Format.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions
{
    public class ExchangeObjectExistsException : ConflictException
    {
        public ExchangeObjectExistsException(Exception nativeException) : base(nativeException.Message, nativeException)
        {
        }

        public ExchangeObjectExistsException(string name, Exception nativeException) : base(
            string.Format(Errors.Exchange_ObjectExists, name), nativeException)
        {
        }
    }
}
