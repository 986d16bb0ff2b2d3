/*
 * Raises a not-found error for a synced object, formatting the object name into the resource
 * message.
 */
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Backup.Contracts.Exceptions;

public class SyncedObjectNotFoundException : NotFoundException
{
    public SyncedObjectNotFoundException(string objectName)
        : base(string.Format(Errors.Restore_SyncedObjectNotFound, objectName))
    { }
}
