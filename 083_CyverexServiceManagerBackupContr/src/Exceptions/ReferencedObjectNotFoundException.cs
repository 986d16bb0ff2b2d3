/*
 * Raises a not-found error when an object referenced during a restore is missing.
 */
using System;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Backup.Contracts.Exceptions;

public class ReferencedObjectNotFoundException : NotFoundException
{
    /// <summary>
    /// The name and type fill the first and second slots of the resource message, for example a
    /// group name and "group". This constructor keeps no inner exception.
    /// </summary>
    public ReferencedObjectNotFoundException(string objectName, string objectType)
        : base(
            string.Format(Errors.Restore_ReferencedObjectNotFound, objectName, objectType)) { }

    /// <summary>
    /// Same message as above, but the causing exception is kept as the inner exception.
    /// </summary>
    public ReferencedObjectNotFoundException(string objectName, string objectType, Exception inner)
        : base(
            string.Format(Errors.Restore_ReferencedObjectNotFound, objectName, objectType),
            inner)
    { }
}
