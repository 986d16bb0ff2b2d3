/*
 * Reports a conflict when an update fails because an object of the given type already has that
 * name; the format receives the name first and the type second.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using System;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class DuplicateNameException : ConflictException
    {
        public DuplicateNameException(string typeName, string name, Exception inner)
            : base(string.Format(Errors.Storage_UpdateFailedDuplicateName, name, typeName), inner)
        {
        }
    }
}
