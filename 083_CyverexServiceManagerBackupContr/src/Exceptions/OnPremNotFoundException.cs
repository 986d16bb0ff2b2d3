/*
 * Raises a not-found error for an object, using the OnPrem resource message with the object name
 * formatted in. The two constructors differ only in whether an inner exception is kept.
 */
using System;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Backup.Contracts.Exceptions;

public class OnPremNotFoundException : NotFoundException
{
    public OnPremNotFoundException(string objectName, Exception inner)
        : base(string.Format(Errors.Restore_OnPremObjectNotFound, objectName), inner)
    {

    }

    public OnPremNotFoundException(string objectName)
        : base(string.Format(Errors.Restore_OnPremObjectNotFound, objectName))
    { }
}
