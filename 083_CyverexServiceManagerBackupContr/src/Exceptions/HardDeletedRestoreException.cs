/*
 * Raises a not-implemented status error for restoring a hard-deleted object, formatting the object
 * name into the resource message.
 */
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Backup.Contracts.Exceptions;

public class HardDeletedRestoreException : NotImplementedStatusException
{
    public HardDeletedRestoreException(string objectName)
        : base(string.Format(Errors.Backup_HardDeletedRestore, objectName))
    {
    }
}
